/*
 * Walks a registry hive key by key for the whole-hive checks of RegistryErrorCheckUtils and adds a
 * RegistryFix to the caller's list for each broken entry found. Two kinds of walk exist: an
 * InvalidFileReference walk reports text values that hold a local path to a file or folder that
 * is gone, and an EmptyKey walk reports keys with neither values nor subkeys. Keys matching the
 * forbidden list are skipped together with everything below them. The walk stops at the depth
 * limits, and returns early when the token is cancelled. Keys that cannot be opened or read are
 * logged and skipped. The running key count starts at the offset given to the constructor and is
 * reported through the progress callback.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services
{
    /// <summary>
    /// One scanner per walk: the key count carries on from one call to the next on the same
    /// instance. The caller's fix list is only appended to.
    /// </summary>
    public class RecursiveRegistryScan
    {
        /// <summary>
        /// The log the walk writes to. The constructor sets it to its logger; a caller may
        /// replace it.
        /// </summary>
        public ILog _localLogger;

        /// <summary>
        /// Deepest level below the hive root that this scanner descends to, whatever maxDepth a
        /// walk is given; for example 20 stops at HKEY_LOCAL_MACHINE\k1\...\k20. A negative value
        /// sets no cap.
        /// </summary>
        public int maxDepthLevel = -1;

        /// <summary>
        /// Progress is reported every this many keys, and once more when a walk ends.
        /// </summary>
        private const UInt32 ProgressInterval = 100;

        /// <summary>
        /// An empty key is reported only this deep below the hive root or deeper, so a hive's own
        /// top-level keys (HKEY_CURRENT_USER\Environment ...) are never removed.
        /// </summary>
        private const int MinEmptyKeyDepth = 2;

        private readonly RegistryFileUtils _registryFileUtils;
        private UInt32 _scannedKeys;

        public RecursiveRegistryScan(UInt32 scannedKeysStartOffset, ILog logger)
        {
            _scannedKeys = scannedKeysStartOffset;
            _localLogger = logger;
            _registryFileUtils = new RegistryFileUtils(logger);
        }

        /// <summary>
        /// Walks registryKey, or its subkey path when path names one ("" and "\" mean the key
        /// itself), and every key below it that is not forbidden. A forbidden entry either names a
        /// full key (HKEY_CURRENT_USER\Software\Classes) or is a path fragment (Software\Classes,
        /// S-1-5-) that matches from the start of any key name segment, ignoring case; doubled
        /// backslashes count as one. maxDepth limits the walk to that many levels below the hive
        /// root, and a negative value sets no limit. errorType picks the check; any other category
        /// walks without reporting. ShowProgress receives the key count, the number of fixes in
        /// the list, the current key and the category.
        /// </summary>
        public void genericRecursiveRegistrySearch(CancellationToken cancellationToken, string path, RegistryKey registryKey, List<string> forbiddenList, int maxDepth, List<RegistryFix> ListRegToFix, ErrorTypes errorType, Action<UInt32, UInt32, string, string> ShowProgress)
        {
            if (registryKey == null || ListRegToFix == null)
                return;

            List<string> forbidden = NormalizeForbiddenList(forbiddenList);
            int depthLimit = DepthLimit(maxDepth);
            string startPath = NormalizePath(path);
            RegistryKey startKey = null;
            UInt32 firstKey = _scannedKeys;

            try
            {
                startKey = startPath == "" ? registryKey : registryKey.OpenSubKey(startPath);
                if (startKey == null)
                {
                    _localLogger?.Trace("[RecursiveRegistryScan] " + registryKey.Name + "\\" + startPath + " not found");
                    return;
                }

                ScanKey(cancellationToken, startKey, KeyDepth(startKey.Name), forbidden, depthLimit, ListRegToFix, errorType, ShowProgress);
                _localLogger?.Trace("[RecursiveRegistryScan] " + errorType.ToString() + " " + startKey.Name + " keys=" + (_scannedKeys - firstKey) + " fixes=" + ListRegToFix.Count);
            }
            catch (Exception e)
            {
                _localLogger?.Error("[RecursiveRegistryScan] Error while scanning " + registryKey.Name + "\\" + startPath + " exception=" + e.Message);
            }
            finally
            {
                if (startKey != null && !ReferenceEquals(startKey, registryKey))
                    startKey.Close();
            }

            ShowProgress?.Invoke(_scannedKeys, (UInt32)ListRegToFix.Count, registryKey.Name, errorType.ToString());
        }

        /// <summary>
        /// Checks one key, then walks its subkeys while the depth limit allows. Subkeys are
        /// opened read-only and closed as soon as their branch is done.
        /// </summary>
        private void ScanKey(CancellationToken cancellationToken, RegistryKey key, int depth, List<string> forbidden, int depthLimit, List<RegistryFix> ListRegToFix, ErrorTypes errorType, Action<UInt32, UInt32, string, string> ShowProgress)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            string keyName = key.Name;
            _scannedKeys++;
            if (ShowProgress != null && _scannedKeys % ProgressInterval == 0)
                ShowProgress(_scannedKeys, (UInt32)ListRegToFix.Count, keyName, errorType.ToString());

            string[] subKeyNames;
            try
            {
                subKeyNames = key.GetSubKeyNames();
            }
            catch (Exception e)
            {
                // A key whose subkeys cannot be listed is neither checked nor walked: it could
                // look empty without being so.
                _localLogger?.Trace("[RecursiveRegistryScan] Error while listing " + keyName + " exception=" + e.Message);
                return;
            }

            switch (errorType)
            {
                case ErrorTypes.InvalidFileReference:
                    CheckFileReferences(key, keyName, ListRegToFix);
                    break;

                case ErrorTypes.EmptyKey:
                    if (depth >= MinEmptyKeyDepth && subKeyNames.Length == 0 && key.ValueCount == 0)
                    {
                        _localLogger?.Trace("Found [" + errorType.ToString() + "] " + keyName);
                        ListRegToFix.Add(new RegistryFix(ErrorTypes.EmptyKey, keyName, "", "The registry key is empty", true, false));
                    }
                    break;
            }

            if (depthLimit >= 0 && depth >= depthLimit)
                return;

            foreach (string subKeyName in subKeyNames)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (IsForbidden(keyName + "\\" + subKeyName, forbidden))
                    continue;

                RegistryKey subKey;
                try
                {
                    subKey = key.OpenSubKey(subKeyName);
                }
                catch (Exception e)
                {
                    _localLogger?.Trace("[RecursiveRegistryScan] Error while opening " + keyName + "\\" + subKeyName + " exception=" + e.Message);
                    continue;
                }

                if (subKey == null)
                    continue;

                using (subKey)
                {
                    ScanKey(cancellationToken, subKey, depth + 1, forbidden, depthLimit, ListRegToFix, errorType, ShowProgress);
                }
            }
        }

        /// <summary>
        /// Reports each text value of the key that holds a local path (C:\...) to a file or folder
        /// that does not exist. Values that are not plain paths, such as command lines with
        /// switches, are left alone, and so are paths on network shares and on drives that are not
        /// fixed or removable disks.
        /// </summary>
        private void CheckFileReferences(RegistryKey key, string keyName, List<RegistryFix> ListRegToFix)
        {
            string[] valueNames;
            try
            {
                valueNames = key.GetValueNames();
            }
            catch (Exception e)
            {
                _localLogger?.Trace("[RecursiveRegistryScan] Error while reading values of " + keyName + " exception=" + e.Message);
                return;
            }

            foreach (string valueName in valueNames)
            {
                try
                {
                    RegistryValueKind kind = key.GetValueKind(valueName);
                    if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
                        continue;

                    string reference = (key.GetValue(valueName) as string ?? "").Replace("\0", "").Trim().Trim('"').Trim();
                    if (!_registryFileUtils.IsPath(reference))
                        continue;

                    if (PathProbe.FileExists(reference) || PathProbe.DirectoryExists(reference))
                        continue;

                    if (PathProbe.NetworkRootOf(reference) != null)
                        continue;

                    if (_registryFileUtils.FileExistsInPATH(reference, true))
                        continue;

                    _localLogger?.Trace("Found [" + ErrorTypes.InvalidFileReference.ToString() + "] " + keyName + " Value=" + valueName + " Data=" + reference);
                    ListRegToFix.Add(new RegistryFix(ErrorTypes.InvalidFileReference, keyName, valueName, "The referenced file or folder does not exist", false, true));
                }
                catch (Exception e)
                {
                    _localLogger?.Trace("[RecursiveRegistryScan] Error while reading " + keyName + " Value=" + valueName + " exception=" + e.Message);
                }
            }
        }

        /// <summary>
        /// The smaller of the walk's maxDepth and this scanner's maxDepthLevel, ignoring negative
        /// ones; -1 when neither sets a limit.
        /// </summary>
        private int DepthLimit(int maxDepth)
        {
            if (maxDepth < 0)
                return maxDepthLevel < 0 ? -1 : maxDepthLevel;
            if (maxDepthLevel < 0)
                return maxDepth;
            return Math.Min(maxDepth, maxDepthLevel);
        }

        /// <summary>
        /// True when a forbidden entry matches the full key name from its start or from the start
        /// of one of its segments.
        /// </summary>
        private static bool IsForbidden(string fullKeyName, List<string> forbidden)
        {
            foreach (string entry in forbidden)
            {
                if (fullKeyName.StartsWith(entry, StringComparison.OrdinalIgnoreCase)
                    || fullKeyName.IndexOf("\\" + entry, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static List<string> NormalizeForbiddenList(List<string> forbiddenList)
        {
            List<string> forbidden = new List<string>();
            if (forbiddenList == null)
                return forbidden;

            foreach (string entry in forbiddenList)
            {
                string normalized = NormalizePath(entry);
                if (normalized != "" && !forbidden.Contains(normalized))
                    forbidden.Add(normalized);
            }
            return forbidden;
        }

        /// <summary>
        /// Levels below the hive root: 0 for HKEY_CURRENT_USER, 2 for
        /// HKEY_CURRENT_USER\Software\Vendor.
        /// </summary>
        private static int KeyDepth(string fullKeyName)
        {
            string normalized = NormalizePath(fullKeyName);
            int depth = 0;
            foreach (char c in normalized)
            {
                if (c == '\\')
                    depth++;
            }
            return depth;
        }

        /// <summary>
        /// Collapses runs of backslashes into one and trims spaces and backslashes from both ends.
        /// </summary>
        private static string NormalizePath(string registryPath)
        {
            return Regex.Replace(registryPath ?? "", @"\\+", "\\").Trim().Trim('\\');
        }
    }
}
