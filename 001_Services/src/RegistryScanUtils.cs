/*
 * Lookups that the per-rule registry checks in RegistryErrorCheckUtils share. Each one answers a
 * single question about the registry: does a key exist, does the key or file that an entry names
 * exist, which keys has the user chosen to ignore. Paths are full key names such as
 * HKEY_CLASSES_ROOT\TypeLib\{X}, or a root plus a path relative to it; doubled backslashes are
 * read as single ones. A validity check answers false only when an entry really names something
 * that is gone. A missing entry, an empty entry, a key that cannot be read or any exception
 * answers true, so nothing is reported that was not proven broken.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services
{
    /// <summary>
    /// Holds no state besides the logger and a RegistryFileUtils built from it, so a check can
    /// create one per call. The static root keys (Registry.ClassesRoot ...) are used as the
    /// process sees them, the same view the checks enumerate.
    /// </summary>
    public class RegistryScanUtils
    {
        private const string ClassesRootName = "HKEY_CLASSES_ROOT";

        /// <summary>
        /// The values under this key of HKEY_CURRENT_USER hold the keys the user chose to ignore,
        /// one per value, as the application settings save them.
        /// </summary>
        private const string IgnoredKeysPath = @"Software\SpyZooka\IgnoreKeys";

        private readonly ILog _logger;
        private readonly RegistryFileUtils _registryFileUtils;

        public RegistryScanUtils(ILog logger)
        {
            _logger = logger;
            _registryFileUtils = new RegistryFileUtils(logger);
        }

        /// <summary>
        /// Returns the keys the user chose to ignore. Only the data of each value is used, and
        /// the empty (default) name and empty data are skipped. A missing key or a failed read
        /// gives an empty list.
        /// </summary>
        public List<string> LoadUserIgnoredKeys()
        {
            List<string> ignoredKeys = new List<string>();

            try
            {
                using (RegistryKey ignoreKeysKey = Registry.CurrentUser.OpenSubKey(IgnoredKeysPath))
                {
                    if (ignoreKeysKey == null)
                        return ignoredKeys;

                    foreach (string valueName in ignoreKeysKey.GetValueNames())
                    {
                        if (valueName == "")
                            continue;

                        object ignoredKey = ignoreKeysKey.GetValue(valueName);
                        if (ignoredKey != null && ignoredKey.ToString().Trim() != "")
                        {
                            ignoredKeys.Add(ignoredKey.ToString().Trim());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("[LoadUserIgnoredKeys] Error exception=" + e.Message);
            }

            return ignoredKeys;
        }

        /// <summary>
        /// True when the full key name exists, for example HKEY_CLASSES_ROOT\TypeLib\{X}. A bare
        /// hive name exists when the hive is known. A key that exists but may not be read counts
        /// as existing; an unknown hive or a malformed name does not.
        /// </summary>
        public bool RegistryKeyExists(string fullRegistryPath)
        {
            string path = NormalizePath(fullRegistryPath);

            try
            {
                RegistryKey rootKey = _registryFileUtils.getRootKeyFromStringKey(path);
                if (rootKey == null)
                    return false;

                int indexOfBackslash = path.IndexOf('\\');
                if (indexOfBackslash < 0)
                    return true;

                using (RegistryKey key = rootKey.OpenSubKey(path.Substring(indexOfBackslash + 1)))
                {
                    return key != null;
                }
            }
            catch (SecurityException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch (Exception e)
            {
                _logger.Trace("[RegistryKeyExists] Error while opening " + path + " exception=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Follows a reference stored in the registry. The value valueName ("" for the default
        /// value) of the subkey subKeyName of registryKey ("" for registryKey itself) names a key
        /// that must exist under referencedRoot; for example, the default value {X} of
        /// Interface\{IID}\TypeLib must exist as HKEY_CLASSES_ROOT\TypeLib\{X}. When it does not,
        /// the fix removes the key holding the reference, or only the value when a value name is
        /// given. A missing subkey or an empty reference gives null.
        /// </summary>
        public RegistryFix GetFixForRegistryReference(RegistryKey registryKey, string subKeyName, string valueName, string referencedRoot, ErrorTypes errorType, string errDescription)
        {
            RegistryKey referenceKey = null;

            try
            {
                if (registryKey == null)
                    return null;

                referenceKey = string.IsNullOrEmpty(subKeyName) ? registryKey : registryKey.OpenSubKey(subKeyName);
                if (referenceKey == null)
                    return null;

                string reference = ReadString(referenceKey, valueName ?? "");
                if (reference == "")
                    return null;

                if (RegistryKeyExists(NormalizePath(referencedRoot) + "\\" + reference))
                    return null;

                _logger.Trace("Found [" + errorType.ToString() + "] " + referenceKey.Name + " references missing " + NormalizePath(referencedRoot) + "\\" + reference);

                if (string.IsNullOrEmpty(valueName))
                    return new RegistryFix(errorType, referenceKey.Name, "", errDescription, true, false);

                return new RegistryFix(errorType, referenceKey.Name, valueName, errDescription, false, true);
            }
            catch (Exception e)
            {
                _logger.Trace("[GetFixForRegistryReference] Error while reading " + (registryKey != null ? registryKey.Name : "") + "\\" + subKeyName + " exception=" + e.Message);
                return null;
            }
            finally
            {
                if (referenceKey != null && !ReferenceEquals(referenceKey, registryKey))
                    referenceKey.Close();
            }
        }

        /// <summary>
        /// Checks a type library registration, given relative to HKEY_CLASSES_ROOT (for example
        /// TypeLib\{X}). Its files sit in the default values of
        /// version\locale\platform subkeys such as 1.0\0\win32; FLAGS and HELPDIR are not files.
        /// The library is valid when any of its files exists, or when it names none.
        /// </summary>
        public bool IsTypeLibValid(string typeLibPath)
        {
            try
            {
                using (RegistryKey typeLibKey = OpenKey(JoinPath(ClassesRootName, typeLibPath)))
                {
                    if (typeLibKey == null)
                        return true;

                    bool foundFileReference = false;

                    foreach (string version in typeLibKey.GetSubKeyNames())
                    {
                        using (RegistryKey versionKey = typeLibKey.OpenSubKey(version))
                        {
                            if (versionKey == null)
                                continue;

                            foreach (string locale in versionKey.GetSubKeyNames())
                            {
                                if (locale.Equals("FLAGS", StringComparison.OrdinalIgnoreCase) || locale.Equals("HELPDIR", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                using (RegistryKey localeKey = versionKey.OpenSubKey(locale))
                                {
                                    if (localeKey == null)
                                        continue;

                                    foreach (string platform in localeKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey platformKey = localeKey.OpenSubKey(platform))
                                        {
                                            if (platformKey == null)
                                                continue;

                                            string file = ReadString(platformKey, "");
                                            if (file == "")
                                                continue;

                                            foundFileReference = true;
                                            if (TypeLibFileExists(file))
                                                return true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return !foundFileReference;
                }
            }
            catch (Exception e)
            {
                _logger.Trace("[IsTypeLibValid] Error while reading " + typeLibPath + " exception=" + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Checks that the key an entry names exists. The entry is the subkey entryName of
        /// keyPath (relative to HKEY_CLASSES_ROOT unless it names a hive), or else a value of that
        /// name; its data names a key, for example ProgID = Word.Document.8. The named key is
        /// looked for directly under HKEY_CLASSES_ROOT and under HKEY_CLASSES_ROOT\entryName, so
        /// an Interface entry {IID} is found as HKEY_CLASSES_ROOT\Interface\{IID}. No entry, or an
        /// empty one, is valid.
        /// </summary>
        public bool IsRegistryEntryKeyValid(string keyPath, string entryName)
        {
            try
            {
                using (RegistryKey key = OpenKey(JoinPath(ClassesRootName, keyPath)))
                {
                    if (key == null)
                        return true;

                    string reference;
                    using (RegistryKey entryKey = key.OpenSubKey(entryName))
                    {
                        reference = entryKey != null ? ReadString(entryKey, "") : ReadString(key, entryName);
                    }

                    if (reference == "")
                        return true;

                    return RegistryKeyExists(ClassesRootName + "\\" + reference)
                        || RegistryKeyExists(ClassesRootName + "\\" + entryName + "\\" + reference);
                }
            }
            catch (Exception e)
            {
                _logger.Trace("[IsRegistryEntryKeyValid] Error while reading " + keyPath + "\\" + entryName + " exception=" + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Checks that what the value valueName ("" for the default value) of rootPath + keyPath
        /// names still exists. A class id such as {X} must exist as HKEY_CLASSES_ROOT\CLSID\{X};
        /// anything else is taken as a file or folder reference, which may be a command line, an
        /// icon reference such as C:\x.exe,0, a bare name found on the PATH or in the Windows
        /// folders, or a folder. A missing key or value, an empty value, non-text data and a path
        /// on a network share count as valid.
        /// </summary>
        public bool IsRegistryEntryFileValid(string rootPath, string keyPath, string valueName)
        {
            try
            {
                using (RegistryKey key = OpenKey(JoinPath(rootPath, keyPath)))
                {
                    if (key == null)
                        return true;

                    object value = key.GetValue(valueName ?? "");
                    string data = value as string;
                    if (data == null)
                        return true;

                    data = data.Replace("\0", "").Trim();
                    if (data == "")
                        return true;

                    if (IsClassId(data))
                        return RegistryKeyExists(ClassesRootName + "\\CLSID\\" + data);

                    return FileReferenceExists(data);
                }
            }
            catch (Exception e)
            {
                _logger.Trace("[IsRegistryEntryFileValid] Error while reading " + rootPath + keyPath + " Value=" + valueName + " exception=" + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Checks the AppID value of a key given relative to HKEY_CLASSES_ROOT (for example
        /// CLSID\{X}): the application id it names must exist as HKEY_CLASSES_ROOT\AppID\{id}.
        /// A key without an AppID value is valid.
        /// </summary>
        public bool IsRegistryEntryAppIdKeyValid(string keyPath)
        {
            try
            {
                using (RegistryKey key = OpenKey(JoinPath(ClassesRootName, keyPath)))
                {
                    if (key == null)
                        return true;

                    string appId = ReadString(key, "AppID");
                    if (appId == "")
                        return true;

                    return RegistryKeyExists(ClassesRootName + "\\AppID\\" + appId);
                }
            }
            catch (Exception e)
            {
                _logger.Trace("[IsRegistryEntryAppIdKeyValid] Error while reading " + keyPath + " exception=" + e.Message);
                return true;
            }
        }

        /// <summary>
        /// True when the file or folder a registry value names can be found. Environment
        /// variables are expanded and the @ of indirect strings (@C:\x.dll,-101) is dropped. A
        /// path on a network share counts as found, since a share that does not answer proves
        /// nothing about the file.
        /// </summary>
        private bool FileReferenceExists(string data)
        {
            string reference = Environment.ExpandEnvironmentVariables(data).Trim();
            if (reference.StartsWith("@"))
                reference = reference.Substring(1);

            string unquoted = reference.Trim('"').Trim();
            if (unquoted == "")
                return true;

            if (PathProbe.FileExists(unquoted) || PathProbe.DirectoryExists(unquoted))
                return true;

            if (PathProbe.NetworkRootOf(unquoted) != null)
                return true;

            return _registryFileUtils.FileExistsInPATH(reference, false) || _registryFileUtils.DirectoryExists(unquoted);
        }

        /// <summary>
        /// Type library files may carry a resource index, as in C:\x.dll\3; the file without the
        /// index is tried as well.
        /// </summary>
        private bool TypeLibFileExists(string file)
        {
            if (FileReferenceExists(file))
                return true;

            Match indexed = Regex.Match(file.Trim(), @"^(.+)\\\d+$");
            return indexed.Success && FileReferenceExists(indexed.Groups[1].Value);
        }

        /// <summary>
        /// A class id is a GUID written in braces, for example {00020424-0000-0000-C000-000000000046}.
        /// </summary>
        private static bool IsClassId(string data)
        {
            Guid guid;
            return data.StartsWith("{") && data.EndsWith("}") && Guid.TryParse(data, out guid);
        }

        /// <summary>
        /// The text of a value, trimmed and without null characters; "" for a missing value or
        /// non-text data.
        /// </summary>
        private static string ReadString(RegistryKey key, string valueName)
        {
            string value = key.GetValue(valueName) as string;
            return value == null ? "" : value.Replace("\0", "").Trim();
        }

        /// <summary>
        /// Opens a key by its full name (the caller closes it); null for an unknown hive, a bare
        /// hive name or a missing key.
        /// </summary>
        private RegistryKey OpenKey(string fullRegistryPath)
        {
            string path = NormalizePath(fullRegistryPath);
            RegistryKey rootKey = _registryFileUtils.getRootKeyFromStringKey(path);
            int indexOfBackslash = path.IndexOf('\\');
            if (rootKey == null || indexOfBackslash < 0)
                return null;

            return rootKey.OpenSubKey(path.Substring(indexOfBackslash + 1));
        }

        /// <summary>
        /// Joins a root such as HKEY_CLASSES_ROOT\ and a path relative to it. A path that already
        /// names a hive is used as it is.
        /// </summary>
        private static string JoinPath(string rootPath, string keyPath)
        {
            string path = NormalizePath(keyPath);
            if (path.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
                return path;

            string root = NormalizePath(rootPath);
            return path == "" ? root : root + "\\" + path;
        }

        /// <summary>
        /// Collapses runs of backslashes into one and trims spaces and backslashes from both ends,
        /// so HKEY_CLASSES_ROOT\\TypeLib\ becomes HKEY_CLASSES_ROOT\TypeLib.
        /// </summary>
        private static string NormalizePath(string registryPath)
        {
            return Regex.Replace(registryPath ?? "", @"\\+", "\\").Trim().Trim('\\');
        }
    }
}
