/*
 * Detects broken registry entries for a clean-up scan and turns each one into a RegistryFix. Two
 * methods walk whole hives through RecursiveRegistryScan and return a list of fixes. The other
 * checks each look at one subkey name or one value name under a RegistryScanRule and return a
 * single fix or null. checkForKeyEnumerationErrors and checkForValueEnumerationErrors tell a
 * caller which of these two kinds of check a rule needs. Every check runs only when the rule's
 * category matches and the rule is enabled; exceptions are logged and the result gathered so far
 * is returned. The only shared state is a static, lock-guarded list of font file names that is
 * reused for up to one minute.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.IO;
using Serilog;
using Services.Models;
using System.Diagnostics;
using Services.Definitions;
using Services.Interfaces;
using Services.Utils;
using System.Threading;
using Newtonsoft.Json;

namespace Services
{
    /// <summary>
    /// Holds no per-scan state besides the logger. Each check builds its own RegistryScanUtils or
    /// RegistryFileUtils helper from that logger, so one instance can be reused across rules. The
    /// static font-name cache further down is shared by all instances.
    /// </summary>
    public class RegistryErrorCheckUtils
    {
        /// <summary>
        /// Passed to every helper and recursive scanner the methods create, so their traces and
        /// errors land in the same log as the checks themselves.
        /// </summary>
        private ILog _logger;
        public RegistryErrorCheckUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Check for invalid file references
        /// </summary>
        /// <returns></returns>
        public List<RegistryFix> checkForInvalidFileReference(CancellationToken cancellationToken, RegistryKey registryKey, RegistryScanRule rule, UInt32 scannedKeysStartOffset, Action<UInt32, UInt32, string, string> ShowProgress)
        {
            // Results from all three hive scans accumulate in this one list, in the order HKCR,
            // HKCU, HKLM. The registryKey argument is used only to name the key in the error log.
            List<RegistryFix> ListRegToFix = new List<RegistryFix>();
            ListRegToFix.Clear();

            // If any scan throws, the catch returns the list as it stands. Findings from hives
            // already scanned are kept, and the remaining hives are skipped.
            try
            {
                //Error Check: Invalid File Reference
                if (rule.Category == ErrorTypes.InvalidFileReference && rule.IsEnabled)
                {
                    #region Scan: HKEY_CLASSES_ROOT
                    // The same maxDepth value is handed to all three scans. Only the HKLM scanner
                    // additionally gets maxDepthLevel set to 20 below.
                    const int maxDepth = -1;

                    // Each hive walk is announced with its step number and rule.Path, so a stalled
                    // scan can be placed in the log.
                    _logger.Trace(rule.Path + " Step 1");

                    RegistryKey FirstLayerKey = Registry.ClassesRoot;

                    List<string> forbiddenList = new List<string>();

                    // HKEY_CLASSES_ROOT
                    forbiddenList.Clear();
                    // The class, AppID, interface and 32-bit view branches of HKCR are handed to
                    // the scanner as paths to leave out of this walk.
                    forbiddenList.Add("HKEY_CLASSES_ROOT\\\\CLSID");
                    forbiddenList.Add("HKEY_CLASSES_ROOT\\\\AppID");
                    forbiddenList.Add("HKEY_CLASSES_ROOT\\\\Interface");
                    forbiddenList.Add("HKEY_CLASSES_ROOT\\\\Wow6432Node");

                    // Recursion on registry
                    var REGScan = new RecursiveRegistryScan(scannedKeysStartOffset, _logger);
                    // Only this first scanner has _localLogger set after construction; all three
                    // already receive the logger through their constructor.
                    REGScan._localLogger = _logger;
                    var time = Environment.TickCount;
                    // The HKCR walk starts from a single backslash as its path prefix, while the
                    // HKCU and HKLM walks start from an empty string. All three report into
                    // ListRegToFix with category InvalidFileReference and the same progress
                    // callback.
                    REGScan.genericRecursiveRegistrySearch(cancellationToken, "\\", FirstLayerKey, forbiddenList, maxDepth, ListRegToFix, ErrorTypes.InvalidFileReference, ShowProgress);
                    var end_time = Environment.TickCount;
                    #endregion Scan: HKEY_CLASSES_ROOT

                    #region Scan: HKEY_CURRENT_USER
                    _logger.Trace(rule.Path + " Step 2");

                    // FirstLayerKey is reused for each hive. Each hive gets a fresh forbiddenList
                    // and a fresh RecursiveRegistryScan, all started from the same
                    // scannedKeysStartOffset.
                    FirstLayerKey = Registry.CurrentUser;

                    // HKEY_CURRENT_USER
                    forbiddenList.Clear();
                    forbiddenList = new List<string>();
                    // The HKCU Software\Classes and Software\Microsoft subtrees and both 32-bit
                    // views are left out of this walk.
                    forbiddenList.Add("HKEY_CURRENT_USER\\\\Software\\Classes");
                    forbiddenList.Add("HKEY_CURRENT_USER\\\\Software\\Microsoft");
                    forbiddenList.Add("HKEY_CURRENT_USER\\\\Software\\Classes\\Wow6432Node");
                    forbiddenList.Add("HKEY_CURRENT_USER\\\\Software\\Wow6432Node");

                    // Recursion on registry
                    var RegScan = new RecursiveRegistryScan(scannedKeysStartOffset, _logger);
                    RegScan.genericRecursiveRegistrySearch(cancellationToken, "", FirstLayerKey, forbiddenList, maxDepth, ListRegToFix, ErrorTypes.InvalidFileReference, ShowProgress);
                    #endregion Scan: HKEY_CURRENT_USER

                    #region Scan: HKEY_LOCAL_MACHINE
                    _logger.Trace(rule.Path + " Step 3");

                    FirstLayerKey = Registry.LocalMachine;

                    // HKEY_LOCAL_MACHINE
                    forbiddenList.Clear();
                    forbiddenList = new List<string>();
                    // For HKLM, the COMPONENTS, SAM, HARDWARE and SYSTEM branches are excluded,
                    // along with the classes, Microsoft and 32-bit software branches.
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\COMPONENTS");
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\SAM");
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\HARDWARE");
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\SYSTEM");
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\Software\\Classes");
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\Software\\Microsoft");
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\Software\\Classes\\Wow6432Node");
                    forbiddenList.Add("HKEY_LOCAL_MACHINE\\\\Software\\Wow6432Node");

                    // Recursion on registry
                    var deeperRegScan = new RecursiveRegistryScan(scannedKeysStartOffset, _logger);
                    // HKLM is the only hive in this method whose scanner has maxDepthLevel capped
                    // at 20.
                    deeperRegScan.maxDepthLevel = 20;
                    deeperRegScan.genericRecursiveRegistrySearch(cancellationToken, "", FirstLayerKey, forbiddenList, maxDepth, ListRegToFix, ErrorTypes.InvalidFileReference, ShowProgress);
                    #endregion Scan: HKEY_LOCAL_MACHINE
                }

                // Also reached when the rule does not match, in which case the list is returned
                // empty.
                return ListRegToFix;
            }
            catch (Exception exp)
            {
                // The last seven characters of the stack trace are logged with the message under
                // the label line, and the same fragment is traced again.
                string line = exp.StackTrace.Substring(exp.StackTrace.Length - 7, 7);
                _logger.Error("[InvalidFileReference] Error while scanning key " + registryKey.Name + " line=" + line + " exception=" + exp.Message);
                _logger.Trace(exp.StackTrace.Substring(exp.StackTrace.Length - 7, 7));
                return ListRegToFix;
            }
        }

        /// <summary>
        /// Check for empty keys
        /// </summary>
        /// <returns></returns>
        public List<RegistryFix> checkForEmptyKeys(CancellationToken cancellationToken, RegistryKey registryKey, RegistryScanRule rule, UInt32 scannedKeysStartOffset, Action<UInt32, UInt32, string, string> ShowProgress)
        {
            // Findings go into this list. When the rule does not match it is returned empty; when
            // the scan throws, it holds whatever was collected before the exception.
            List<RegistryFix> ListRegToFix = new List<RegistryFix>();
            ListRegToFix.Clear();

            try
            {
                RegistryFileUtils registryFileUtils = new RegistryFileUtils(_logger);
                RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

                //Error Check: Empty Key
                if (rule.Category == ErrorTypes.EmptyKey && rule.IsEnabled)
                {
                    const int maxDepth = -1;

                    _logger.Trace(rule.Category.ToString() + " Scan=" + rule.Path);
                    // Unlike the file-reference scan, the hive to walk comes from the rule:
                    // getRootKeyFromStringKey maps rule.Path to a root key.
                    RegistryKey FirstLayerKey = registryFileUtils.getRootKeyFromStringKey(rule.Path);

                    List<string> forbiddenList = new List<string>();

                    forbiddenList.Clear();
                    forbiddenList = new List<string>();
                    // These exclusions are bare path fragments without a hive name, so one list
                    // serves whichever hive rule.Path names. It covers system, policy,
                    // shell-extension, Microsoft and per-user SID branches, the last through the
                    // S-1-5- prefix.
                    forbiddenList.Add("Software\\Classes");
                    forbiddenList.Add("Software\\Classes\\Wow6432Node");
                    forbiddenList.Add("Software\\Wow6432Node");
                    forbiddenList.Add("Software\\Policies\\Microsoft");
                    forbiddenList.Add("System\\CurrentControlSet");
                    forbiddenList.Add("Keyboard Layout");
                    forbiddenList.Add("VirtualStore");
                    forbiddenList.Add("ContextMenuHandlers");
                    forbiddenList.Add("Printers");
                    forbiddenList.Add("shellex");
                    forbiddenList.Add("Microsoft\\SystemCertificates");
                    forbiddenList.Add("Microsoft\\Windows");
                    forbiddenList.Add("Microsoft\\VisualStudio");
                    forbiddenList.Add("Microsoft\\MediaPlayer");
                    forbiddenList.Add("S-1-5-");
                    forbiddenList.Add("Software\\Microsoft");
                    forbiddenList.Add("SYSTEM\\CurrentControlSet");
                    forbiddenList.Add("Software\\Policies");
                    forbiddenList.Add("System");
                    forbiddenList.Add("Control Panel");
                    forbiddenList.Add("AppEvents\\Schemes");
                    // Keys the user chose to ignore are appended after the built-in entries, so
                    // both sets are excluded from the same walk.
                    forbiddenList.AddRange(registryScanUtils.LoadUserIgnoredKeys().ToArray());


                    var RegScan = new RecursiveRegistryScan(scannedKeysStartOffset, _logger);
                    // The empty-key walk is capped with maxDepthLevel 20, as in the HKLM
                    // file-reference scan.
                    RegScan.maxDepthLevel = 20;
                    RegScan.genericRecursiveRegistrySearch(cancellationToken, "", FirstLayerKey, forbiddenList, maxDepth, ListRegToFix, ErrorTypes.EmptyKey, ShowProgress);
                }

                return ListRegToFix;

            }
            catch (Exception exp)
            {
                _logger.Error("[EmptyKeys] Error while scanning key " + registryKey.Name + " Exception=" + exp.Message);
                return ListRegToFix;
            }
        }

        /// <summary>
        /// Returns true for the thirteen enabled categories whose check method below takes a subkey
        /// name. The five value-name categories are answered by checkForValueEnumerationErrors.
        /// EmptyKey and InvalidFileReference appear in neither, because they walk whole hives.
        /// </summary>
        public bool checkForKeyEnumerationErrors(RegistryScanRule rule)
        {
            if ((rule.Category == ErrorTypes.InvalidTypeLib && rule.IsEnabled)
                || (rule.Category == ErrorTypes.NonExistentTypeLib && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidProgId && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidInterface && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidInprocServer && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidLocalServer && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidProxyStubClsid && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidAppID && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidDllSurrogate && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidUninstallString && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidAppPath && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidSoundReference && rule.IsEnabled)
                || (rule.Category == ErrorTypes.InvalidFileExtension && rule.IsEnabled)
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check for invalid type library
        /// </summary>
        /// <param name="registryKey"></param>
        /// <param name="key"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        public RegistryFix checkForInvalidTypeLib(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            // All per-key checks share this shape. fix stays null unless the rule matches and the
            // key fails. Any exception, including one from a subkey that cannot be opened, ends in
            // the catch, which logs it and returns fix.
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid Type Library
                if (rule.Category == ErrorTypes.InvalidTypeLib && rule.IsEnabled)
                {
                    // OpenSubKey yields null when the subkey is missing; the next member access
                    // then throws, and the catch reports it.
                    RegistryKey keyScan = registryKey.OpenSubKey(key);

                    // Names beginning with a dot take their default value as a type library
                    // identifier. A default of {X} must exist as HKEY_CLASSES_ROOT\TypeLib\{X};
                    // otherwise the key is reported.
                    if (key.StartsWith("."))
                    {
                        string value = (string)keyScan.GetValue("");
                        if (value != null)
                        {
                            if (!registryScanUtils.RegistryKeyExists("HKEY_CLASSES_ROOT\\TypeLib\\" + value))
                            {
                                _logger.Trace("Found [" + rule.Category.ToString() + "] " + key + "\\" + keyScan.Name);
                                // This branch uses the four-argument RegistryFix overload, with
                                // the full key name taken from keyScan.Name.
                                fix = new RegistryFix(ErrorTypes.InvalidTypeLib, keyScan.Name, "This interface's type library does not exist.", true);
                            }
                        }
                    }
                    else
                    {
                        // Other keys are checked by GetFixForRegistryReference. It receives the
                        // opened key, the names TypeLib and an empty string, the target root
                        // HKEY_CLASSES_ROOT\TypeLib, the category and the message. Whatever it
                        // returns, a fix or null, is the result.
                        fix = registryScanUtils.GetFixForRegistryReference(keyScan, "TypeLib", "", "HKEY_CLASSES_ROOT\\TypeLib", ErrorTypes.InvalidTypeLib, "This interface's type library does not exist.");
                        if (fix != null)
                        {
                            _logger.Trace("Found [" + rule.Category.ToString() + "] " + keyScan.Name);
                            return fix;
                        }
                    }
                }

                // Null here means the rule did not match, a dot-named key had no default value, or
                // the type library reference was found.
                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidTypeLib] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        public RegistryFix checkForNonExistentTypeLib(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Non Existent Type Library
                if (rule.Category == ErrorTypes.NonExistentTypeLib && rule.IsEnabled)
                {
                    RegistryKey keyScan = registryKey.OpenSubKey(key);
                    // RegistryKey.ToString gives the full key name, so stripping the HKCR prefix
                    // leaves a path relative to that hive. For example,
                    // HKEY_CLASSES_ROOT\TypeLib\{X} becomes TypeLib\{X}. A name under any other
                    // hive passes through unchanged.
                    StringBuilder pathBuilder = new StringBuilder(keyScan.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    // IsTypeLibValid judges the relative path. A false result becomes a key-level
                    // fix whose description speaks of an invalid file name or path.
                    if (!registryScanUtils.IsTypeLibValid(pathBuilder.ToString()))
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] " + key + "\\" + keyScan.ToString());
                        // Key-level fixes in this class pass an empty value name and the flags
                        // true, false. Value-level fixes further down pass the value name and the
                        // flags false, true.
                        fix = new RegistryFix(ErrorTypes.NonExistentTypeLib, keyScan.Name, "", "The type library references an invalid filename and/or path.", true, false);
                    }

                    return fix;
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[NonExistentTypeLib] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid ProgId
        /// </summary>
        /// <param name="registryKey"></param>
        /// <param name="key"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        public RegistryFix checkForInvalidProgId(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid ProgId
                if (rule.Category == ErrorTypes.InvalidProgId && rule.IsEnabled)
                {
                    // The subkey is opened and its name is read right away, so a missing
                    // subkey throws here and reaches the catch.
                    StringBuilder pathBuilder;
                    using (RegistryKey subKey = registryKey.OpenSubKey(key))
                        pathBuilder = new StringBuilder(subKey.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    // IsRegistryEntryKeyValid is asked about the ProgID entry of the relative
                    // path. The fix here stores that relative path, not the full HKCR name that
                    // the server checks record.
                    if (!registryScanUtils.IsRegistryEntryKeyValid(pathBuilder.ToString(), "ProgID"))
                    {
                        fix = new RegistryFix(ErrorTypes.InvalidProgId, pathBuilder.ToString(), "", "The COM/ActiveX's ProgID does not exist.", true, false);
                        _logger.Trace("Found [" + rule.Category.ToString() + "] " + key + "\\" + pathBuilder.ToString());
                        return fix;
                    }
                }
                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidProgId] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid interface
        /// </summary>
        public RegistryFix checkForInvalidInterface(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);
            try
            {
                //Error Check: Invalid Interface
                if (rule.Category == ErrorTypes.InvalidInterface && rule.IsEnabled)
                {
                    StringBuilder pathBuilder;
                    using (RegistryKey subKey = registryKey.OpenSubKey(key))
                        pathBuilder = new StringBuilder(subKey.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    // Same pattern as the ProgID check, with the entry name Interface. The fix
                    // again records the relative path without the hive prefix.
                    if (!registryScanUtils.IsRegistryEntryKeyValid(pathBuilder.ToString(), "Interface"))
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] " + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidInterface, pathBuilder.ToString(), "", "The COM/ActiveX's interface does not exist.", true, false);
                        return fix;
                    }
                }
                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidInterface] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid inprocserver
        /// </summary>
        public RegistryFix checkForInvalidInprocServer(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid InprocServer
                if (rule.Category == ErrorTypes.InvalidInprocServer && rule.IsEnabled)
                {
                    StringBuilder pathBuilder;
                    using (RegistryKey subKey = registryKey.OpenSubKey(key))
                        pathBuilder = new StringBuilder(subKey.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    // isClassesRootValid starts true, so it can only turn the result when the
                    // fallback check below actually runs.
                    bool isClassesRootValid = true;

                    // InprocServer32 is checked first, with an empty value name, and InprocServer
                    // is checked only when that fails. The key is reported when either result is
                    // false.
                    bool isValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_CLASSES_ROOT\\", pathBuilder.ToString() + "\\InprocServer32", "");
                    if (!isValid)
                        isClassesRootValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_CLASSES_ROOT\\", pathBuilder.ToString() + "\\InprocServer", "");

                    if (!isValid || !isClassesRootValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_CLASSES_ROOT\\" + pathBuilder.ToString());
                        // Fixes from the server checks carry the full name, with
                        // HKEY_CLASSES_ROOT\ put back in front of the relative path.
                        fix = new RegistryFix(ErrorTypes.InvalidInprocServer, "HKEY_CLASSES_ROOT\\" + pathBuilder.ToString(), "", "The COM/ActiveX has no valid associated file.", true, false);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidInprocServer32] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid local server
        /// </summary>
        public RegistryFix checkForInvalidLocalServer(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid Local Server
                if (rule.Category == ErrorTypes.InvalidLocalServer && rule.IsEnabled)
                {
                    StringBuilder pathBuilder;
                    using (RegistryKey subKey = registryKey.OpenSubKey(key))
                        pathBuilder = new StringBuilder(subKey.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    bool isClassesRootValid = true;

                    // Same two-step check as the in-process server: LocalServer32 first, then
                    // LocalServer only if the first fails. The key is reported when either result
                    // is false.
                    bool isValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_CLASSES_ROOT\\", pathBuilder.ToString() + "\\LocalServer32", "");
                    if (!isValid)
                        isClassesRootValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_CLASSES_ROOT\\", pathBuilder.ToString() + "\\LocalServer", "");

                    if (!isClassesRootValid || !isValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_CLASSES_ROOT\\" + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidLocalServer, "HKEY_CLASSES_ROOT\\" + pathBuilder.ToString(), "", "The COM/ActiveX's local server file does not exist.", true, false);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidLocalServer] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid proxy stub clsid
        /// </summary>
        public RegistryFix checkForInvalidProxyStubClsid(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid ProxyStubClsid
                if (rule.Category == ErrorTypes.InvalidProxyStubClsid && rule.IsEnabled)
                {
                    StringBuilder pathBuilder;
                    using (RegistryKey subKey = registryKey.OpenSubKey(key))
                        pathBuilder = new StringBuilder(subKey.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    bool isClassesRootValid = true;

                    // ProxyStubClsid32 is tried first and ProxyStubClsid only as a fallback, both
                    // through the file check with an empty value name. Either false result reports
                    // the key.
                    bool isValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_CLASSES_ROOT\\", pathBuilder.ToString() + "\\ProxyStubClsid32", "");
                    if (!isValid)
                        isClassesRootValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_CLASSES_ROOT\\", pathBuilder.ToString() + "\\ProxyStubClsid", "");

                    if (!isValid || !isClassesRootValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_CLASSES_ROOT\\" + key + "\\" + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidProxyStubClsid, "HKEY_CLASSES_ROOT\\" + pathBuilder.ToString(), "", "This interface's key for mapping of IID to CLSID in proxy DLL does not exist.", true, false);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidProxyStubClsid] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid AppID
        /// </summary>
        public RegistryFix checkForInvalidAppID(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;

            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid AppID
                if (rule.Category == ErrorTypes.InvalidAppID && rule.IsEnabled)
                {
                    // theValue is the opened subkey itself, not a value. A missing subkey throws
                    // on the ToString call and ends in the catch.
                    RegistryKey theValue = registryKey.OpenSubKey(key);
                    StringBuilder pathBuilder = new StringBuilder(theValue.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    bool isAppIdValid = true;
                    bool isRegistryEntryAppIdKeyValid = true;

                    if (theValue.GetValue("AppId") != null)
                    {
                        isAppIdValid = true;
                    }

                    if (isAppIdValid)
                    {
                        // The verdict comes from IsRegistryEntryAppIdKeyValid on the relative
                        // path. Only a false answer produces the fix, which carries the full HKCR
                        // name.
                        isRegistryEntryAppIdKeyValid = registryScanUtils.IsRegistryEntryAppIdKeyValid(pathBuilder.ToString());
                    }

                    if (!isRegistryEntryAppIdKeyValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_CLASSES_ROOT\\" + key + "\\" + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidAppID, "HKEY_CLASSES_ROOT\\" + pathBuilder.ToString(), "", "The COM/ActiveX's control AppID is invalid.", true, false);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidAppID] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid DLLSurrogate
        /// </summary>
        public RegistryFix checkForInvalidDllSurrogate(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid DLLSurrogate
                if (rule.Category == ErrorTypes.InvalidDllSurrogate && rule.IsEnabled)
                {
                    RegistryKey theValue = registryKey.OpenSubKey(key);
                    StringBuilder pathBuilder = new StringBuilder(theValue.ToString());
                    pathBuilder.Replace("HKEY_CLASSES_ROOT\\", "");

                    bool isAppIdValid = true;
                    bool isRegistryEntryFileValid = true;

                    if (theValue.GetValue("DllSurrogate") != null)
                    {
                        isAppIdValid = true;
                    }

                    if (isAppIdValid)
                    {
                        // The DllSurrogate value of the key is passed to the file check. A false
                        // result reports the key through the four-argument RegistryFix overload,
                        // which takes no value name.
                        isRegistryEntryFileValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_CLASSES_ROOT\\", pathBuilder.ToString(), "DllSurrogate");
                    }

                    if (!isRegistryEntryFileValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_CLASSES_ROOT\\" + key + "\\" + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidDllSurrogate, "HKEY_CLASSES_ROOT\\" + pathBuilder.ToString(), "The COM/ActiveX's surrogate DLL is invalid.", true);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidDllSurrogate] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message.ToString());
                return fix;
            }
        }

        /// <summary>
        /// Check Invalid UninstallString
        /// </summary>
        /// <param name="registryKey"></param>
        /// <param name="key"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        public RegistryFix checkForInvalidUninstallString(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: InvalidUninstallString
                if (rule.Category == ErrorTypes.InvalidUninstallString && rule.IsEnabled)
                {
                    // Check value of UninstallString
                    RegistryKey theValue = registryKey.OpenSubKey(key);

                    // Uninstall entries are expected under HKLM. That prefix is stripped to give
                    // the path handed to IsRegistryEntryFileValid, together with the HKLM root and
                    // the name of the value to test.
                    StringBuilder pathBuilder = new StringBuilder(theValue.ToString());
                    pathBuilder.Replace("HKEY_LOCAL_MACHINE\\", "");
                    // Each flag is re-evaluated only when its value exists. The UninstallString
                    // flag starts true, so a missing uninstall command never counts against the
                    // entry; the other three start false, so a missing value never counts for it.
                    bool isUninstallStringValid = true;
                    bool isDisplayIconValid = false;
                    bool isInstallSourceValid = false;
                    bool isInstallLocationValid = false;

                    if (theValue.GetValue("UninstallString") != null)
                    {
                        isUninstallStringValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_LOCAL_MACHINE\\", pathBuilder.ToString(), "UninstallString");
                    }
                    if (theValue.GetValue("DisplayIcon") != null)
                    {
                        isDisplayIconValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_LOCAL_MACHINE\\", pathBuilder.ToString(), "DisplayIcon");
                    }
                    if (theValue.GetValue("InstallSource") != null)
                    {
                        isInstallSourceValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_LOCAL_MACHINE\\", pathBuilder.ToString(), "InstallSource");
                    }
                    if (theValue.GetValue("InstallLocation") != null)
                    {
                        isInstallLocationValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_LOCAL_MACHINE\\", pathBuilder.ToString(), "InstallLocation");
                    }

                    // The entry is reported only when all four flags are false. For example, a key
                    // with just an UninstallString pointing at a deleted file leaves the other
                    // three flags false, so a fix is made.
                    if (!isUninstallStringValid && !isDisplayIconValid && !isInstallSourceValid && !isInstallLocationValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_LOCAL_MACHINE\\" + key + "\\" + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidUninstallString, "HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString(), "", "The uninstall entry is invalid", true, false);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidUninstallString] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid AppPath
        /// </summary>
        public RegistryFix checkForInvalidAppPath(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryFileUtils registryFileUtils = new RegistryFileUtils(_logger);

            try
            {
                //Error Check: Invalid Application Path
                if (rule.Category == ErrorTypes.InvalidAppPath && rule.IsEnabled)
                {
                    RegistryKey theValue = registryKey.OpenSubKey(key);
                    StringBuilder pathBuilder = new StringBuilder(theValue.ToString());
                    // isValid starts false, so a key with neither a Path value nor a default value
                    // is always reported.
                    pathBuilder.Replace("HKEY_LOCAL_MACHINE\\", "");
                    bool isValid = false;

                    // First check if path defined
                    object OriginalValue = theValue.GetValue("Path");

                    // Search for filename defined
                    object FileName = theValue.GetValue("");

                    // Four probes run in order and stop at the first success: Path as a file found
                    // through FileExistsInPATH, the default value the same way, the default value
                    // as a directory, then Path as a directory.
                    if (OriginalValue != null)
                    {
                        if (registryFileUtils.FileExistsInPATH(OriginalValue.ToString(), false))
                        {
                            isValid = true;
                        }
                    }

                    if (!isValid)
                    {
                        if (FileName != null)
                        {
                            if (registryFileUtils.FileExistsInPATH(FileName.ToString(), false))
                                isValid = true;
                        }
                    }

                    // Try to look in App path
                    if (!isValid && FileName != null)
                    {
                        // For example, if the default value names an existing folder and both file
                        // probes have failed, this step still marks the entry valid.
                        if (PathProbe.DirectoryExists(FileName.ToString()))
                            isValid = true;
                    }

                    // Try to look in OriginalValue path
                    if (!isValid && OriginalValue != null)
                    {
                        if (PathProbe.DirectoryExists(OriginalValue.ToString()))
                            isValid = true;
                    }

                    if (!isValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_LOCAL_MACHINE\\" + key + "\\" + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidAppPath, "HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString(), "", "The application path does not exist", true, false);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidAppPath] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid sound reference
        /// </summary>
        public RegistryFix checkForInvalidSoundReference(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;

            try
            {
                RegistryFileUtils registryFileUtils = new RegistryFileUtils(_logger);

                //Error Check: Invalid Sound Reference
                if (rule.Category == ErrorTypes.InvalidSoundReference && rule.IsEnabled)
                {
                    RegistryKey theValue = registryKey.OpenSubKey(key);
                    StringBuilder pathBuilder = new StringBuilder(theValue.ToString());
                    // Sound events are expected under HKCU. Stripping that prefix and adding it
                    // back below gives the full key name for the fix.
                    pathBuilder.Replace("HKEY_CURRENT_USER\\", "");

                    // A key without a DispFileName value stays valid. Once the value exists, only
                    // a successful FileExistsInPATH lookup keeps it valid.
                    bool isValid = true;
                    object OriginalValue = theValue.GetValue("DispFileName");

                    if (OriginalValue != null)
                    {
                        isValid = false;
                        string filename = OriginalValue.ToString();
                        // Handle filename with indirect path
                        if (filename.IndexOf(",") > 0)
                        {
                            // For an indirect reference, the text between the first character and
                            // the first comma is taken. For example, "@sounds.dll,-100" has its
                            // comma at index 11, so Substring(1, 10) yields sounds.dll. A comma at
                            // index 0 skips this step.
                            filename = OriginalValue.ToString().Substring(1, OriginalValue.ToString().IndexOf(",") - 1);
                        }

                        if (registryFileUtils.FileExistsInPATH(filename, false))
                        {
                            isValid = true;
                        }
                    }

                    if (!isValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_CURRENT_USER\\" + key + "\\" + pathBuilder.ToString());
                        fix = new RegistryFix(ErrorTypes.InvalidSoundReference, "HKEY_CURRENT_USER\\" + pathBuilder.ToString(), "", "The sound application event is invalid", true, false);
                        return fix;
                    }

                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidSoundReference] Error while scanning key " + registryKey.Name + " \\ " + key + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid file extension
        /// </summary>
        public RegistryFix checkForInvalidFileExtension(CancellationToken cancellationToken, RegistryKey registryKey, string key, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);
            try
            {
                //Error Check: Invalid File Extension
                if (rule.Category == ErrorTypes.InvalidFileExtension && rule.IsEnabled && key.StartsWith("."))
                {
                    // Only subkeys whose names start with a dot reach this point. Each later block
                    // runs only while no earlier block has found a reason to keep the association.
                    bool isValid = false;
                    // HKEY_CLASSES_ROOT
                    RegistryKey theValue = registryKey.OpenSubKey(key);

                    if (!isValid)
                    {
                        // GetValueNames includes the empty name when the default value is set,
                        // which is why the required count rises from 1 to 2 when a default exists.
                        // For example, a key with only a default value has one name and fails the
                        // count; a key with one named value and no default passes.
                        string[] valueNames = theValue.GetValueNames();
                        int valueReq = 1;

                        // Specific behavior
                        valueReq = 1;

                        object defaultValue = theValue.GetValue("");
                        if (defaultValue != null)
                        {
                            valueReq = 2;
                        }

                        // Also check for reference to HKEY_ClassesRoot instead of custom software alone
                        if (defaultValue != null && defaultValue.ToString() != "")
                        {
                            // Verify if value exists in current hive
                            string localPath = rule.Path;
                            // rule.Path is given a trailing backslash before the default value is
                            // appended. For example, HKEY_CURRENT_USER\Software\Classes plus
                            // abcfile becomes HKEY_CURRENT_USER\Software\Classes\abcfile.
                            if (!localPath.EndsWith("\\"))
                                localPath += "\\";
                            if (registryScanUtils.RegistryKeyExists(localPath + defaultValue.ToString()))
                            {
                                isValid = true;
                            }
                            else
                            {
                                isValid = false;
                            }

                            // Verify if value exists in HKEY_CLASSES_ROOT
                            if (registryScanUtils.RegistryKeyExists("HKEY_CLASSES_ROOT\\" + defaultValue.ToString()))
                            {
                                isValid = true;
                            }
                            else
                            {
                                isValid = false;
                            }

                            // The count test below runs after these lookups, so enough values can
                            // still mark the key valid even when neither lookup found the target.
                            valueReq = 2;
                        }

                        // Meeting the value count overrides whatever the lookups above decided.
                        if (valueNames.Length >= valueReq)
                        {
                            isValid = true;
                        }

                    }

                    if (!isValid)
                    {
                        // A ShellEx subkey alone is enough to keep the association. Registry names
                        // are case-insensitive, so any letter case matches.
                        using (RegistryKey shellEx = theValue.OpenSubKey("ShellEx"))
                        if (shellEx != null)
                        {
                            isValid = true;
                        }
                    }

                    if (!isValid)
                    {
                        // OpenWithList, like UserChoice below, counts as valid with at least one
                        // value of any kind; the contents are not checked.
                        using (RegistryKey theValue2 = theValue.OpenSubKey("OpenWithList"))

                        if (theValue2 != null)
                        {
                            string[] valueNames;
                            valueNames = theValue2.GetValueNames();
                            if (valueNames.Length >= 1)
                                isValid = true;
                        }
                    }

                    if (!isValid)
                    {
                        using (RegistryKey theValue2 = theValue.OpenSubKey("OpenWithProgids"))

                        if (theValue2 != null)
                        {
                            string[] valueNames;
                            valueNames = theValue2.GetValueNames();

                            // Each OpenWithProgids value name is treated as a key to look up under
                            // HKEY_CLASSES_ROOT, and one hit is enough. The loop continues after a
                            // match but never sets isValid back to false.
                            foreach (var item in valueNames)
                            {
                                if (registryScanUtils.RegistryKeyExists("HKEY_CLASSES_ROOT\\" + item.ToString()))
                                {
                                    isValid = true;
                                }
                            }
                        }
                    }

                    if (!isValid)
                    {
                        using (RegistryKey theValue2 = theValue.OpenSubKey("UserChoice"))

                        if (theValue2 != null)
                        {
                            string[] valueNames;
                            valueNames = theValue2.GetValueNames();
                            if (valueNames.Length >= 1)
                                isValid = true;
                        }
                    }

                    if (!isValid)
                    {
                        // A PersistentHandler subkey, or a non-null Content Type value below, also
                        // keeps the key.
                        using (RegistryKey persistentHandler = theValue.OpenSubKey("PersistentHandler"))
                        if (persistentHandler != null)
                        {
                            isValid = true;
                        }
                    }

                    if (!isValid)
                    {
                        object OriginalValue = theValue.GetValue("Content Type");

                        if (OriginalValue != null && OriginalValue != "")
                        {
                            isValid = true;
                        }
                    }

                    if (!isValid)
                    {
                        // The last test cross-checks the two places an extension can be
                        // registered. A key under Explorer\FileExts is kept if HKCR has the same
                        // extension, and any other key is kept if the current user's FileExts has
                        // it. For example, .abc under HKCR is kept when HKCU\...\FileExts\.abc
                        // exists.
                        if (theValue.ToString().Contains("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts"))
                        {
                            if (registryScanUtils.RegistryKeyExists("HKEY_CLASSES_ROOT\\" + key.ToString()))
                            {
                                isValid = true;
                            }
                        }
                        else
                        {
                            if (registryScanUtils.RegistryKeyExists("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + key.ToString()))
                            {
                                isValid = true;
                            }
                        }
                    }

                    theValue.Close();

                    if (!isValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] " + rule.Path + key + " is invalid !");
                        // The fix path joins rule.Path and the key name with a backslash; the
                        // trace line above joins them without one.
                        fix = new RegistryFix(ErrorTypes.InvalidFileExtension, rule.Path + "\\" + key, "The file association is invalid.", true);
                        return fix;
                    }
                }
                return fix;
            }
            catch (Exception exp)
            {
                // As in the file-reference scan, the last seven characters of the stack trace are
                // logged with the message under the label line.
                string line = exp.StackTrace.Substring(exp.StackTrace.Length - 7, 7);
                _logger.Error("[InvalidFileExtension] Error while scanning key " + registryKey.Name + " \\ " + key + " line=" + line + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Returns true for the five enabled categories whose check method takes a value name of a
        /// key rather than a subkey name.
        /// </summary>
        public bool checkForValueEnumerationErrors(RegistryScanRule rule)
        {
            if ((rule.Category == ErrorTypes.InvalidFontReference && rule.IsEnabled)
                    || (rule.Category == ErrorTypes.InvalidDllReference && rule.IsEnabled)
                    || (rule.Category == ErrorTypes.InvalidHelpFileReference && rule.IsEnabled)
                    || (rule.Category == ErrorTypes.InvalidStartupReference && rule.IsEnabled)
                    || (rule.Category == ErrorTypes.OtherExplorerMRUs && rule.IsEnabled)
                    )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Guards the two static fields below. Both are read and written only inside the lock, so
        /// concurrent font checks share one listing.
        /// </summary>
        private static readonly object _fontsCacheLock = new object();
        /// <summary>
        /// Case-insensitive set of bare file names from the Fonts folder. It stays null until the
        /// first lookup.
        /// </summary>
        private static HashSet<string> _fontsFolderFiles;
        private static DateTime _fontsFolderListedUtc;

        /// <summary>True if <c>fileName</c> exists in the system Fonts folder (case-insensitive).
        /// One directory listing is shared across threads and re-listed at most once a minute.</summary>
        private static bool IsInWindowsFontsFolder(string fileName)
        {
            lock (_fontsCacheLock)
            {
                // The listing is rebuilt when it has never been made or is more than one minute
                // old. A font added during a scan is therefore seen at most a minute later.
                if (_fontsFolderFiles == null || (DateTime.UtcNow - _fontsFolderListedUtc) > TimeSpan.FromMinutes(1))
                {
                    var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // SystemRoot normally points at the Windows folder; C:\Windows is used
                        // when the variable is not set.
                        var fontsDir = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "Fonts");
                        foreach (var fullName in Directory.EnumerateFiles(fontsDir))
                            files.Add(Path.GetFileName(fullName));
                    }
                    catch (Exception) { }
                    // A failed listing still replaces the cache and resets the timestamp. For the
                    // next minute every lookup answers false, and font entries go on to the
                    // regular file check in checkForInvalidFontReference.
                    _fontsFolderFiles = files;
                    _fontsFolderListedUtc = DateTime.UtcNow;
                }
                // Contains uses the set's ordinal case-insensitive comparer, so EXAMPLE.TTF and
                // example.ttf match.
                return _fontsFolderFiles.Contains(fileName);
            }
        }

        /// <summary>
        /// Answers only whether an entry can be accepted without the full check. False means the
        /// entry was not proven valid, not that it is invalid, and it sends the caller on to the
        /// full check. Any exception also yields false.
        /// </summary>
        private static bool IsFontEntryKnownValid(RegistryKey registryKey, string valueName)
        {
            try
            {
                // Only keys whose full name ends in \Fonts qualify, so this shortcut never applies
                // to value checks on other keys.
                if (registryKey == null || !registryKey.Name.EndsWith(@"\Fonts", StringComparison.OrdinalIgnoreCase))
                    return false;

                // The as cast gives null for non-string data such as binary or multi-string
                // values, which then returns false.
                string value = registryKey.GetValue(valueName) as string;
                if (string.IsNullOrEmpty(value))
                    return false;

                // Embedded null characters are removed before the path tests, since the Path
                // methods can reject strings that contain them.
                value = value.Replace("\0", ""); // remove null characters

                // Rooted paths are checked directly
                if (Path.IsPathRooted(value))
                    return PathProbe.FileExists(value);

                // For example, example.ttf gives .ttf and passes, example.TTC is lowered to .ttc
                // and passes, and example.fon is never accepted here.
                var ext = Path.GetExtension(value).ToLower();

                // Bare TrueType file names are resolved against the Windows Fonts folder
                if (ext.Contains("ttf") || ext.Contains("ttc"))
                {
                    // A bare name contains no slash of either kind. A relative value such as
                    // sub\example.ttf is not resolved against the Fonts folder and falls through
                    // to false.
                    if (value.IndexOfAny(new[] { '\\', '/' }) < 0 && IsInWindowsFontsFolder(value))
                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Check for invalid font reference
        /// </summary>
        public RegistryFix checkForInvalidFontReference(CancellationToken cancellationToken, RegistryKey registryKey, string value, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                // Known-good font entries (present in the Fonts folder) are accepted first
                if (rule.Category == ErrorTypes.InvalidFontReference && rule.IsEnabled
                    && value != "" && IsFontEntryKnownValid(registryKey, value))
                {
                    // Returning null accepts the entry without calling IsRegistryEntryFileValid,
                    // which the next block would otherwise run.
                    return null;
                }

                //Error Check: Invalid Font Reference
                if (rule.Category == ErrorTypes.InvalidFontReference && rule.IsEnabled && value != "")
                {
                    // The key path comes from rule.Path, not from registryKey; registryKey only
                    // feeds the shortcut above and the error log. The HKLM prefix is stripped and
                    // passed separately as the root.
                    StringBuilder pathBuilder = new StringBuilder(rule.Path.ToString());
                    pathBuilder.Replace("HKEY_LOCAL_MACHINE\\", "");
                    bool isRegistryEntryFileValid = true;
                    // value is passed as the name of the value to check under that root and
                    // relative path.
                    isRegistryEntryFileValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_LOCAL_MACHINE\\", pathBuilder.ToString(), value);

                    if (!isRegistryEntryFileValid)
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString() + " Value=" + value);
                        // Value-level fix: it records the value name and passes false, true,
                        // unlike the key-level fixes.
                        fix = new RegistryFix(ErrorTypes.InvalidFontReference, "HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString(), value, "The font entry is invalid", false, true);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidFontReference] Error while scanning key " + registryKey.Name + " \\ " + value + " Exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check for invalid dll reference
        /// </summary>
        public RegistryFix checkForInvalidDllReference(CancellationToken cancellationToken, RegistryKey registryKey, string value, RegistryScanRule rule)
        {
            RegistryFix fix = null;

            try
            {
                //Error Check: Invalid DLL Reference
                if (rule.Category == ErrorTypes.InvalidDllReference && rule.IsEnabled && value != "")
                {
                    StringBuilder pathBuilder = new StringBuilder(rule.Path.ToString());
                    pathBuilder.Replace("HKEY_LOCAL_MACHINE\\", "");

                    // Here the value name itself is tested as a file path, without reading its
                    // data. For example, a value named C:\Lib\old.dll whose file is gone yields a
                    // fix for that value.
                    if (!PathProbe.FileExists(value))
                    {
                        _logger.Trace("Found [" + rule.Category.ToString() + "] HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString() + " Value=" + value);
                        fix = new RegistryFix(ErrorTypes.InvalidDllReference, "HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString(), value, "The shared dynamic link library does not exist", false, true);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidDllReference] Error while scanning key " + registryKey.Name + " \\ " + value + " exception=" + exp.Message);
                return fix;
            }
        }


        /// <summary>
        /// Check for invalid help reference file
        /// </summary>
        public RegistryFix checkForInvalidHelpReference(CancellationToken cancellationToken, RegistryKey registryKey, string value, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid Help Reference Error
                if (rule.Category == ErrorTypes.InvalidHelpFileReference && rule.IsEnabled && value != "")
                {
                    StringBuilder pathBuilder = new StringBuilder(rule.Path.ToString());
                    pathBuilder.Replace("HKEY_LOCAL_MACHINE\\", "");

                    // Help file entries use the same root, relative path and value name as the
                    // font check. A false result from IsRegistryEntryFileValid becomes a
                    // value-level fix.
                    bool isValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_LOCAL_MACHINE\\", pathBuilder.ToString(), value);

                    if (!isValid)
                    {
                        _logger.Trace("found [" + rule.Category.ToString() + "] HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString() + " Value=" + value);
                        fix = new RegistryFix(ErrorTypes.InvalidHelpFileReference, "HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString(), value, "The help file does not exist", false, true);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidHelpReference] Error while scanning key " + registryKey.Name + " \\ " + value + " exception=" + exp.Message);
                return fix;
            }
        }


        /// <summary>
        /// Check for invalid startup
        /// </summary>
        public RegistryFix checkForInvalidStartupReference(CancellationToken cancellationToken, RegistryKey registryKey, string value, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: Invalid Startup Reference
                if (rule.Category == ErrorTypes.InvalidStartupReference && rule.IsEnabled && value != "")
                {
                    // The path comes from rule.Path with the HKLM prefix stripped, so every value
                    // the caller passes under one rule is checked against the same relative path.
                    StringBuilder pathBuilder = new StringBuilder(rule.Path.ToString());
                    pathBuilder.Replace("HKEY_LOCAL_MACHINE\\", "");

                    bool isRegistryEntryFileValid = true;
                    if (value != "")
                    {
                        // The outer condition already requires a non-empty value, so the file
                        // check always runs here and its result decides the fix.
                        isRegistryEntryFileValid = registryScanUtils.IsRegistryEntryFileValid("HKEY_LOCAL_MACHINE\\", pathBuilder.ToString(), value);
                    }
                    else
                    {
                        isRegistryEntryFileValid = false;
                    }

                    if (!isRegistryEntryFileValid)
                    {
                        _logger.Trace("[" + rule.Category.ToString() + "] HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString() + " Value = " + value);
                        fix = new RegistryFix(ErrorTypes.InvalidStartupReference, "HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString(), value, "The startup entry item is invalid", false, true);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[InvalidStartupReference] Error while scanning key " + registryKey.Name + " \\ " + value + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Check Other Explorer Most recently used
        /// </summary>
        public RegistryFix checkForInvalidExplorerMRUs(CancellationToken cancellationToken, RegistryKey registryKey, string value, RegistryScanRule rule)
        {
            RegistryFix fix = null;
            RegistryScanUtils registryScanUtils = new RegistryScanUtils(_logger);

            try
            {
                //Error Check: OtherExplorerMRU
                if (rule.Category == ErrorTypes.OtherExplorerMRUs && rule.IsEnabled && value != "")
                {
                    // Recently used items get no file or key check: every non-empty value name
                    // under the rule's HKCU path becomes a value-level fix.
                    StringBuilder pathBuilder = new StringBuilder(rule.Path.ToString());
                    pathBuilder.Replace("HKEY_CURRENT_USER\\", "");

                    if (value != "")
                    {
                        _logger.Trace("[" + rule.Category.ToString() + "] HKEY_LOCAL_MACHINE\\" + pathBuilder.ToString() + " Value = " + value);
                        fix = new RegistryFix(ErrorTypes.OtherExplorerMRUs, "HKEY_CURRENT_USER\\" + pathBuilder.ToString(), value, "Other Explorer most-recently-used (MRU) item", false, true);
                        return fix;
                    }
                }

                return fix;
            }
            catch (Exception exp)
            {
                _logger.Error("[OtherExplorerMRUs] Error while scanning key " + registryKey.Name + " \\ " + value + " exception=" + exp.Message);
                return fix;
            }
        }

        /// <summary>
        /// Shortens a full hive name to its usual abbreviation; for example,
        /// HKEY_LOCAL_MACHINE\Software\X becomes HKLM\Software\X. Each test works on the original
        /// string, so only one replacement survives. A path naming none of the four hives returns
        /// an empty string, not the input.
        /// </summary>
        public string getShortRootPath(string registryPath)
        {
            string path = "";

            if (registryPath.Contains("HKEY_CURRENT_USER"))
            {
                path = registryPath.Replace("HKEY_CURRENT_USER", "HKCU");
            }
            if (registryPath.Contains("HKEY_LOCAL_MACHINE"))
            {
                path = registryPath.Replace("HKEY_LOCAL_MACHINE", "HKLM");
            }
            if (registryPath.Contains("HKEY_CLASSES_ROOT"))
            {
                path = registryPath.Replace("HKEY_CLASSES_ROOT", "HKCR");
            }
            if (registryPath.Contains("HKEY_USERS"))
            {
                path = registryPath.Replace("HKEY_USERS", "HKU");
            }


            return path;
        }
    }
}
