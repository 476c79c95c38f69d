/*
 * Collects Internet Explorer add-ons (ActiveX controls, browser helper objects, extensions and
 * toolbars) from the registry into StartupItem lists, and lets callers enable, disable or remove
 * them. Each getEnabled… method walks the subkeys or values of one registry location and resolves
 * each entry's CLSID to the DLL path stored under InprocServer32. It then reads name, version and
 * company from that DLL's version resource, and adds getfileInformation, getFileMD5Hash and
 * isIEAddonEnabled for each item. The per-user Ext\Settings key holds the enabled state under a
 * CLSID-named subkey, which isIEAddonEnabled reads and enableIEAddon writes. ResourcesManager
 * serves extensions whose label is an indirect "@file,-id" string by loading that string out of
 * the DLL. Most errors are written to the injected ILog at Trace level and swallowed, so a failure
 * drops one entry, yields an empty list or returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services
{
    /// <summary>
    /// Static P/Invoke wrapper over kernel32 and user32 for reading resources out of a PE file;
    /// GetResourceFromExecutable is the entry point the rest of this file calls.
    /// </summary>
    public static class ResourcesManager
    {
        public const uint RT_RCDATA = 16;
        /// <summary>
        /// Loading with this flag maps the file only for resource access, so the DLL's entry point
        /// and code do not run while its strings are read.
        /// </summary>
        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "LoadLibraryEx")]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, UInt32 dwFlags);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll")]
        public static extern IntPtr FindResource(IntPtr hModule, string lpName, uint lpType);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LockResource(IntPtr hResData);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

        /// <summary>
        /// CharSet.Auto binds to the wide LoadStringW on Windows NT-family systems, so nBufferMax
        /// and the return value count characters, not bytes.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LoadString", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern int LoadString(IntPtr hInstance, uint wID, StringBuilder lpBuffer, int nBufferMax);

        /// <summary>
        /// Returns the string-table entry resID from lpFileName, or "" when the module cannot be
        /// loaded or LoadString finds nothing.
        /// </summary>
        public static string GetResourceFromExecutable(string lpFileName, uint resID)
        {
            // LoadLibraryEx returns IntPtr.Zero on failure (missing file, not a PE image), which
            // leaves tmp as "".
            IntPtr mydll = LoadLibraryEx(lpFileName, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            string tmp = "";
            if (IntPtr.Zero != mydll)
            {
                StringBuilder myBuf = new StringBuilder(8192);
                // LoadString copies at most Capacity - 1 characters plus a terminator and returns
                // the number copied, or 0 when the ID is absent. ToString(0, nRet) trims the
                // buffer to exactly that text: an entry "Research" gives nRet = 8 and "Research",
                // and a missing entry gives nRet = 0 and "". Entries longer than 8191 characters
                // come back truncated.
                int nRet = LoadString(mydll, resID, myBuf, myBuf.Capacity);
                tmp = myBuf.ToString(0, nRet);
            }
            return tmp;
        }
    }

    //#########################
    public class StartupOptimizerIEUtils
    {

        /// <summary>
        /// Shared by every method and handed to each RegistryRepairUtils or RegistryFileUtils
        /// helper they create.
        /// </summary>
        private readonly ILog _logger;
        public StartupOptimizerIEUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Builds a newline-separated summary of "Size: …", "MD5: …", "Company Name: …", "File
        /// Description: …" and "File Version: …" for the file at filePath. It returns "N/A" when
        /// the file does not exist (an empty path included) or when any step, hashing included,
        /// throws.
        /// </summary>
        public string getfileInformation(string filePath)
        {
            string value = "";
            try
            {
                if (File.Exists(filePath))
                {
                    // GetVersionInfo throws for a missing file, which is why it sits behind the
                    // File.Exists check.
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    RegistryFileUtils fileUtils = new RegistryFileUtils(_logger);

                    if (myFileVersionInfo != null)
                    {
                        value = value + "Size: " + fileUtils.CustomFileSize(filePath).ToString();
                        value = value + "\nMD5: " + MD5Utils.ComputeFileHash(filePath).ToString();
                        value = value + "\nCompany Name: " + myFileVersionInfo.CompanyName;
                        value = value + "\nFile Description: " + myFileVersionInfo.FileDescription;
                        value = value + "\nFile Version: " + myFileVersionInfo.FileVersion;
                    }
                }
                else
                {
                    value = "N/A";
                }
            }
            catch (Exception ex)
            {
                value = "N/A";
            }
            return value;
        }

        /// <summary>
        /// Lists ActiveX controls registered under the 32-bit (Wow6432Node) Distribution Units key.
        /// Each subkey name is used as the control's CLSID both for the HKCR\CLSID lookup and for
        /// the enabled-state lookup. The name comes from the unit's default value, the version from
        /// its InstalledVersion subkey, and the file path from the CLSID's InprocServer32 entry.
        /// </summary>
        public List<StartupItem> getEnabledIEActiveXItems()
        {
            List<StartupItem> aList = new List<StartupItem>();
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);

                RegistryKey mkey = registryUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Code Store Database\Distribution Units", false);

                if (mkey != null)
                {
                    foreach (string nSubKey in mkey.GetSubKeyNames())
                    {
                        try
                        {
                            RegistryKey otheKey;
                            // Held as Object because RegistryKey.GetValue returns object; starting
                            // at "" keeps the later ToString calls working when a lookup step
                            // fails and leaves the value untouched.
                            Object nameValue = "";
                            Object versionValue = "";
                            Object manufactureValue = "";
                            Object descriptionValue = "";

                            RegistryKey tmpkey = mkey.OpenSubKey(nSubKey);

                            // The unit key's default value is its display name; a key with no
                            // default value gets "N/A".
                            Object ddvalue = tmpkey.GetValue("");
                            if (ddvalue == null)
                            {
                                ddvalue = "N/A";
                            }
                            // Each lookup has its own try so that a missing subkey, where
                            // OpenSubKey returns null and the next call throws
                            // NullReferenceException, only skips that one field and not the whole
                            // entry.
                            try
                            {
                                otheKey = tmpkey.OpenSubKey("DownloadInformation");
                                otheKey.GetValue("CODEBASE");
                                otheKey.Close();
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEActiveXItems] [Step1] Exception=" + otherEx.Message);
                            }
                            try
                            {
                                // The default value of InstalledVersion supplies the version; if
                                // the subkey is absent the catch leaves versionValue as "".
                                otheKey = tmpkey.OpenSubKey("InstalledVersion");
                                versionValue = otheKey.GetValue("");
                                otheKey.Close();
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEActiveXItems] [Step2] Exception=" + otherEx.Message);
                            }
                            try
                            {
                                otheKey = tmpkey.OpenSubKey("InprocServer32");
                                if (otheKey != null)
                                {
                                    descriptionValue = otheKey.GetValue("");
                                    otheKey.Close();
                                }
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEActiveXItems] [Step3] Exception=" + otherEx.Message);
                            }
                            try
                            {
                                // The DLL path comes from HKCR\CLSID\{subkey}\InprocServer32. When
                                // nothing is registered the path is "", GetVersionInfo throws, and
                                // the catch leaves name and company at "" while version keeps
                                // whatever InstalledVersion gave.
                                descriptionValue = getIEExtensionFilePath(@"HKEY_CLASSES_ROOT\CLSID\", nSubKey);
                                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(descriptionValue.ToString());

                                // The registry name is kept unless it is empty, in which case the
                                // DLL's ProductName fills in.
                                if (ddvalue.ToString() == "")
                                {
                                    nameValue = myFileVersionInfo.ProductName;
                                }
                                else
                                {
                                    nameValue = ddvalue;
                                }
                                if (versionValue.ToString() == "N/A")
                                {
                                    versionValue = myFileVersionInfo.ProductVersion;
                                }
                                manufactureValue = myFileVersionInfo.CompanyName;
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEActiveXItems] [Step4] Exception=" + otherEx.Message);
                            }

                            // Removing '&' turns a label such as "&Research" into "Research". Any
                            // exception from here to the Add, for example a null value reaching
                            // ToString, is caught by the outer catch and drops only this entry.
                            string name = nameValue.ToString();
                            name = name.Replace("&", "");
                            _logger.Trace("[getEnabledIEActiveXItems] IE ActiveX Name=" + name);

                            // The subkey name serves as both the CLSID passed to isIEAddonEnabled
                            // and the item's key. getfileInformation and getFileMD5Hash both
                            // receive the DLL path and each return "N/A" when that file is
                            // missing.
                            StartupItem rootKey = new StartupItem(isIEAddonEnabled(nSubKey), "IE ActiveX", name, versionValue.ToString(), manufactureValue.ToString(), descriptionValue.ToString(), nSubKey, getfileInformation(descriptionValue.ToString()), StartupItemTypes.IEActiveXItem, getFileMD5Hash(descriptionValue.ToString()));
                            aList.Add(rootKey);
                        }
                        catch (Exception firstEx)
                        {
                            _logger.Trace("[getEnabledIEActiveXItems] [Step5] Exception=" + firstEx.Message);
                        }
                    }
                }   
            }
            catch(Exception ex)
            {
                _logger.Trace("[getEnabledIEActiveXItems] [Step6] Exception=" + ex.Message);
            }
            return aList;
        }

        /// <summary>
        /// Lists browser helper objects whose CLSIDs are the subkey names under regPath. The caller
        /// supplies the path, so the same walk serves any key laid out that way. The name is the
        /// CLSID key's default value, looked up first under the 32-bit Wow6432Node view and then
        /// under the native HKCR\CLSID.
        /// </summary>
        public List<StartupItem> getEnabledIEBHOItems(string regPath)
        {
            List<StartupItem> aList = new List<StartupItem>();
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);

                RegistryKey mkey = registryUtils.OpenSubKeyByString(regPath, false);

                if (mkey != null)
                {
                    foreach (string nSubKey in mkey.GetSubKeyNames())
                    {
                        try
                        {
                            RegistryKey dkey = null;
                            RegistryKey fkey = null;
                            Object versionValue = "N/A";
                            Object descriptionValue = "";
                            Object manufactureValue = "";
                            Object ddvalue = "";

                            try
                            {
                                // If the 32-bit CLSID key is missing, fkey is null and GetValue
                                // throws. The catch leaves ddvalue as "", which makes the next
                                // step fall through to the native CLSID key.
                                fkey = registryUtils.OpenSubKeyByString(@"HKEY_CLASSES_ROOT\Wow6432Node\CLSID\" + nSubKey, false);
                                ddvalue = fkey.GetValue("");
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEBHOItems] [Step1] Exception=" + otherEx.Message);
                            }

                            try
                            {
                                // The native key is tried only when the 32-bit view gave an empty
                                // name. A null ddvalue means the key exists without a default
                                // value; it stays null and the entry is skipped at the end.
                                if ((ddvalue != null) && (ddvalue.ToString() == ""))
                                {
                                    fkey = registryUtils.OpenSubKeyByString(@"HKEY_CLASSES_ROOT\CLSID\" + nSubKey, false);
                                    ddvalue = fkey.GetValue("");
                                }
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEBHOItems] [Step2] Exception=" + otherEx.Message);
                            }

                            try
                            {
                                // fkey is whichever CLSID key was opened last. If neither opened,
                                // the NullReferenceException is caught and the DLL path stays "".
                                dkey = fkey.OpenSubKey("InprocServer32");
                                if (dkey != null)
                                {
                                    descriptionValue = dkey.GetValue("");
                                    dkey.Close();
                                }  
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEBHOItems] [Step3] Exception=" + otherEx.Message);
                            }
                            
                            try
                            {
                                // Version-resource fields only fill gaps. ProductName is used when
                                // the registry name is empty, ProductVersion while the version is
                                // still "N/A", and CompanyName only when it is non-null.
                                if ((descriptionValue != null) && (File.Exists(descriptionValue.ToString())))
                                {
                                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(descriptionValue.ToString());

                                    if (ddvalue.ToString() == "")
                                    {
                                        ddvalue = myFileVersionInfo.ProductName;
                                    }
                                    if (versionValue.ToString() == "N/A")
                                    {
                                        versionValue = myFileVersionInfo.ProductVersion;
                                    }
                                    if (myFileVersionInfo.CompanyName != null)
                                    {
                                        manufactureValue = myFileVersionInfo.CompanyName;
                                    }
                                }
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEBHOItems] [Step4] Exception=" + otherEx.Message);
                            }
                            // Entries that end up without a name are left out of the list
                            // altogether.
                            if ((ddvalue != null) && (ddvalue.ToString() != ""))
                            {
                                string name = ddvalue.ToString();
                                name = name.Replace("&", "");
                                _logger.Trace("[getEnabledIEActiveXItems] IE BHO Name=" + name);

                                StartupItem bhoKey = new StartupItem(isIEAddonEnabled(nSubKey), "IE BHO", name, versionValue.ToString(), manufactureValue.ToString(), descriptionValue.ToString(), nSubKey, getfileInformation(descriptionValue.ToString()), StartupItemTypes.IEBHOItem, getFileMD5Hash(descriptionValue.ToString()));
                                aList.Add(bhoKey);
                            }
                        }
                        catch (Exception firstEx)
                        {
                            _logger.Trace("[getEnabledIEBHOItems] [Step5] Exception=" + firstEx.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Trace("[getEnabledIEBHOItems] [Step6] Exception=" + ex.Message);
            }
            return aList;
        }

        /// <summary>
        /// Reads the per-user Ext\Settings\{clsid}\Flags value and defaults to enabled. The cases
        /// trace as follows: no Settings key gives true; no subkey for the CLSID gives true; a
        /// subkey with no Flags gives true; Flags = 1024 gives true; any other number gives false;
        /// a Flags value that Convert.ToUInt32 rejects throws, is caught, and gives true.
        /// </summary>
        public bool isIEAddonEnabled(string clsid)
        {
            bool stateFlag = true;
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);

                RegistryKey mkey = registryUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Ext\Settings", false);

                if (mkey != null)
                {
                    RegistryKey myKey = mkey.OpenSubKey(clsid);
                    if (myKey != null)
                    {
                        Object value = myKey.GetValue("Flags");
                        if (value != null)
                        {
                            if (Convert.ToUInt32(value) == 1024)
                            {
                                stateFlag = true;
                            }
                            else
                            {
                                stateFlag = false;
                            }
                        }
                    }
                    else
                    {
                        stateFlag = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Trace("[isIEAddonEnabled] Exception=" + ex.Message);
            }
            return stateFlag;
        }

        /// <summary>
        /// Deletes the registry registration behind item in two passes. The first switch opens the
        /// writable parent key for the item's type, all in the 32-bit Wow6432Node view; the second
        /// removes item.Path from that parent. item.Path must therefore name the subkey, or for
        /// toolbars the value, directly under that parent.
        /// </summary>
        public bool removeIEAddon(StartupItem item)
        {
            bool isSucceed = true;
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);

                RegistryKey mkey = null;
                switch (item.Type)
                {
                    case StartupItemTypes.IEBHOItem:
                        mkey = registryUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\explorer\Browser Helper Objects", true);
                        break;
                    case StartupItemTypes.IEActiveXItem:
                        mkey = registryUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Code Store Database\Distribution Units", true);
                        break;
                    case StartupItemTypes.IEExtensionItem:
                        mkey = registryUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Extensions", true);
                        break;
                    case StartupItemTypes.IEToolbarItem:
                        mkey = registryUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Toolbar", true);
                        break;
                }
                // Only extensions fall back to the native Internet Explorer\Extensions key when
                // the 32-bit one cannot be opened.
                if ((mkey == null) && (item.Type == StartupItemTypes.IEExtensionItem))
                {
                    mkey = registryUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\Extensions", true);
                }

                switch (item.Type)
                {
                    case StartupItemTypes.IEBHOItem:
                        if (mkey != null)
                        {
                            // DeleteSubKeyTree removes the named subkey together with all of its
                            // children.
                            mkey.DeleteSubKeyTree(item.Path);
                            isSucceed = true;
                        }
                        break;
                    case StartupItemTypes.IEActiveXItem:
                        if (mkey != null)
                        {
                            mkey.DeleteSubKeyTree(item.Path);
                            isSucceed = true;
                        }
                        break;
                    case StartupItemTypes.IEExtensionItem:
                        if (mkey != null)
                        {
                            mkey.DeleteSubKeyTree(item.Path);
                            isSucceed = true;
                        }
                        break;
                    case StartupItemTypes.IEToolbarItem:
                        if (mkey != null)
                        {
                            // Toolbar entries are values rather than subkeys under the Toolbar key
                            // (getEnabledIEToolbarItems enumerates GetValueNames), so the value is
                            // deleted instead of a key tree.
                            mkey.DeleteValue(item.Path);
                            isSucceed = true;
                        }
                        break;
                }
                // The result is true whenever nothing threw, including when the parent key could
                // not be opened or the type matched none of the four cases; only the catch yields
                // false.
                isSucceed = true;
            }
            catch(Exception ex)
            {
                _logger.Trace("[removeIEAddon] Exception=" + ex.Message);
                isSucceed = false;
            }
            return isSucceed;
        }

        /// <summary>
        /// Writes the per-user Flags value that isIEAddonEnabled reads: 1024 for enabled and 1 for
        /// disabled. An int passed to SetValue is stored as REG_DWORD. It returns false only when
        /// an exception is caught, and true also when the Settings key cannot be opened.
        /// </summary>
        public bool enableIEAddon(string clsid, bool state)
        {
            bool isSucceed = true;
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);
                RegistryKey mkey = registryUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Ext\Settings", true);
                if (mkey != null)
                {
                    RegistryKey myKey = mkey.OpenSubKey(clsid, true);
                    if (myKey != null)
                    {
                        if (state)
                        {
                            myKey.SetValue("Flags", 1024);
                        }
                        else
                        {
                            myKey.SetValue("Flags", 1);
                        }
                        isSucceed = true;
                    }
                    else
                    {
                        // This branch runs when no Settings subkey exists yet for this CLSID.
                        if (state)
                        {
                            mkey.DeleteSubKey(clsid);
                        }
                        else
                        {
                            // The subkey is created and then reopened writable before Flags = 1 is
                            // written, so a later isIEAddonEnabled call for this CLSID reads
                            // false.
                            mkey.CreateSubKey(clsid);
                            RegistryKey newKey = mkey.OpenSubKey(clsid, true);
                            if (newKey != null)
                            {
                                newKey.SetValue("Flags", 1);
                            }
                            
                        }
                        isSucceed = true;
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Trace("[enableIEAddon] Exception=" + ex.Message);
                isSucceed = false;
            }
            return isSucceed;
        }


        public string getIEExtensionMenuText(string item)
        {
            string value = item;
            string tmp = "";
            try
            {
                value = value.Replace("@", "");
                value = value.Replace("-", "");

                string[] tmpArray = value.Split(',');
                try
                {
                    if (tmpArray[1] != "")
                    {
                        tmp = ResourcesManager.GetResourceFromExecutable(tmpArray[0], uint.Parse(tmpArray[1]));
                    }
                }
                catch (Exception otherEx)
                {
                    _logger.Trace("[getIEExtensionMenuText] [Step1] Exception=" + otherEx.Message);
                }

                // '&' is stripped here as in the list builders, so resolved labels match how
                // registry names are cleaned.
                tmp = tmp.Replace("&", "");
                return tmp;
            }
            catch(Exception ex)
            {
                _logger.Trace("[getIEExtensionMenuText] [Step2] Exception=" + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns the default value of {regpath}{clsid}\InprocServer32, or "" when the key, subkey
        /// or value is missing or an error occurs. regpath is concatenated directly with clsid, so
        /// callers pass it with a trailing backslash.
        /// </summary>
        public string getIEExtensionFilePath(string regpath, string clsid)
        {
            string value = "";
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);

                RegistryKey mkey = registryUtils.OpenSubKeyByString(regpath + clsid, false);

                if (mkey != null)
                {
                    RegistryKey myKey = mkey.OpenSubKey("InprocServer32");
                    if (myKey != null)
                    {
                        Object nvalue = myKey.GetValue("");
                        if (nvalue == null)
                        {
                            value = "";
                        }
                        else
                        {
                            value = nvalue.ToString();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Trace("[getIEExtensionFilePath] Exception=" + ex.Message);
            }
            return value;
        }
            

        /// <summary>
        /// Lists toolbar buttons and menu extensions, one per subkey of path. Each subkey names its
        /// COM object in a ClsidExtension value and its label in MenuText or ButtonText. Enabled
        /// state is looked up by that ClsidExtension CLSID, while the item's key is the subkey
        /// name, which removeIEAddon later deletes under the Extensions key.
        /// </summary>
        public List<StartupItem> getEnabledIEExtensionItems(string path)
        {
            List<StartupItem> aList = new List<StartupItem>();
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);

                RegistryKey mkey = registryUtils.OpenSubKeyByString(path, false);

                if (mkey != null)
                {
                    foreach (string nSubKey in mkey.GetSubKeyNames())
                    {
                        try
                        {
                            Object versionValue = "N/A";
                            Object filepathValue = "";
                            Object clsidValue = "";
                            Object manufactureValue = "";
                            string displayName = "";

                            try
                            {
                                RegistryKey myKey = mkey.OpenSubKey(nSubKey);
                                if (myKey != null)
                                {
                                    // A subkey without ClsidExtension leaves clsidValue null and
                                    // displayName "". The final check then short-circuits on
                                    // displayName before clsidValue.ToString() could run on null.
                                    clsidValue = myKey.GetValue("ClsidExtension");

                                    Object ddvalue = myKey.GetValue("MenuText");

                                    if (clsidValue != null)
                                    {
                                        if (ddvalue == null)
                                        {
                                            // ButtonText is used as the label only when MenuText
                                            // is absent.
                                            ddvalue = myKey.GetValue("ButtonText");
                                        }

                                        if (ddvalue != null)
                                        {
                                            // A label containing "@" is an indirect resource
                                            // reference that getIEExtensionMenuText loads from a
                                            // DLL; any other label is used as stored.
                                            if (ddvalue.ToString().Contains("@"))
                                            {
                                                displayName = getIEExtensionMenuText(ddvalue.ToString());
                                            }
                                            else
                                            {
                                                displayName = ddvalue.ToString();
                                            }
                                        }

                                        try
                                        {
                                            // The native CLSID view is tried first and the 32-bit
                                            // view second, the reverse of the BHO lookup order. If
                                            // both are empty, GetVersionInfo throws and the catch
                                            // leaves version "N/A" and company "".
                                            filepathValue = getIEExtensionFilePath(@"HKEY_CLASSES_ROOT\CLSID\", clsidValue.ToString());

                                            if (filepathValue.ToString() == "")
                                            {
                                                filepathValue = getIEExtensionFilePath(@"HKEY_CLASSES_ROOT\Wow6432Node\CLSID\", clsidValue.ToString());
                                            }

                                            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(filepathValue.ToString());
                                            if (versionValue.ToString() == "N/A")
                                            {
                                                versionValue = myFileVersionInfo.ProductVersion;
                                            }
                                            manufactureValue = myFileVersionInfo.CompanyName;
                                        }
                                        catch (Exception otherEx)
                                        {
                                            _logger.Trace("[getEnabledIEExtensionItems] [Step1] Exception=" + otherEx.Message);
                                        }
                                        
                                    }
                                }
                            }
                            catch (Exception otherEx)
                            {
                                _logger.Trace("[getEnabledIEExtensionItems] [Step2] Exception=" + otherEx.Message);
                            }

                            // An item is added only when both a label and a CLSID were found.
                            if ((displayName != "") && (clsidValue.ToString() != ""))
                            {

                                displayName = displayName.Replace("&", "");
                                _logger.Trace("[getEnabledIEExtensionItems] IE Extension Name=" + displayName);
                                StartupItem rootKey = new StartupItem(isIEAddonEnabled(clsidValue.ToString()), "IE Extension", displayName, versionValue.ToString(), manufactureValue.ToString(), filepathValue.ToString(), nSubKey.ToString(), getfileInformation(filepathValue.ToString()), StartupItemTypes.IEExtensionItem, getFileMD5Hash(filepathValue.ToString()));
                                aList.Add(rootKey);
                            }
                        }
                        catch (Exception firstEx)
                        {
                            _logger.Trace("[getEnabledIEExtensionItems] [Step3] Exception=" + firstEx.Message);
                        }
                    }
                }
                
            }
            catch(Exception ex)
            {
                _logger.Trace("[getEnabledIEExtensionItems] [Step4] Exception=" + ex.Message);
            }
            return aList;
        }



        /// <summary>
        /// Lists toolbars registered as value names, not subkeys, under the 32-bit Internet
        /// Explorer\Toolbar key; each value name is taken as a CLSID. The name and DLL path are
        /// resolved only under HKCR\Wow6432Node\CLSID, and a CLSID missing there is skipped without
        /// logging.
        /// </summary>
        public List<StartupItem> getEnabledIEToolbarItems()
        {
            List<StartupItem> aList = new List<StartupItem>();
            try
            {
                RegistryRepairUtils registryUtils = new RegistryRepairUtils(_logger);

                RegistryKey mkey = registryUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Toolbar", false);

                if (mkey != null)
                {
                    foreach (string nSubKey in mkey.GetValueNames())
                    {
                        try
                        {
                            Object versionValue = "N/A";
                            Object descriptionValue = "";
                            Object manufactureValue = "";

                            RegistryKey myKey;
                            RegistryKey tmpkey = registryUtils.OpenSubKeyByString(@"HKEY_CLASSES_ROOT\Wow6432Node\CLSID\" + nSubKey, false);
                            if (tmpkey != null)
                            {
                                Object ddvalue = tmpkey.GetValue("");
                                try
                                {
                                    myKey = tmpkey.OpenSubKey("InprocServer32");
                                    if (myKey != null)
                                    {
                                        descriptionValue = myKey.GetValue("");
                                        myKey.Close();
                                    }
                                    // When InprocServer32 is missing, the path stays "" and
                                    // GetVersionInfo throws. Because the Add sits in the same try,
                                    // that toolbar is left out rather than added with blank
                                    // fields.
                                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(descriptionValue.ToString());
                                    if (versionValue.ToString() == "N/A")
                                    {
                                        versionValue = myFileVersionInfo.ProductVersion;
                                    }
                                    manufactureValue = myFileVersionInfo.CompanyName;

                                    // Only toolbars whose CLSID key has a non-empty default value
                                    // are listed.
                                    if ((ddvalue != null) && (ddvalue.ToString() != ""))
                                    {
                                        string name = ddvalue.ToString();
                                        name = name.Replace("&", "");
                                        _logger.Trace("[getEnabledIEToolbarItems] IE Toolbar Name=" + name);

                                        StartupItem bhoKey = new StartupItem(isIEAddonEnabled(nSubKey), "IE Toolbar", name, versionValue.ToString(), manufactureValue.ToString(), descriptionValue.ToString(), nSubKey, getfileInformation(descriptionValue.ToString()), StartupItemTypes.IEToolbarItem, getFileMD5Hash(descriptionValue.ToString()));
                                        aList.Add(bhoKey);
                                    }
                                }
                                catch (Exception otherEx)
                                {
                                    _logger.Trace("[getEnabledIEToolbarItems] [Step1] Exception=" + otherEx.Message);
                                }
                            }
                            
                        }
                        catch (Exception firstEx)
                        {
                            _logger.Trace("[getEnabledIEToolbarItems] [Step2] Exception=" + firstEx.Message);
                            continue;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Trace("[getEnabledIEToolbarItems] [Step3] Exception=" + ex.Message);
            }
            return aList;
        }


        /// <summary>
        /// Returns the MD5 text for filePath, or "N/A" when the file does not exist (an empty path
        /// included). Exceptions from hashing are not caught here; in the list builders they reach
        /// the per-entry catch, which drops that entry.
        /// </summary>
        public string getFileMD5Hash(string filePath)
        {
            string result = "";
            if (File.Exists(filePath))
            {
                result = MD5Utils.ComputeFileHash(filePath).ToString();
            }
            else
            {
                result = "N/A";
            }
            return result;
        }


    }
}
