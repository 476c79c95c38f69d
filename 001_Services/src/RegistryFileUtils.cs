using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Models.Antispyware;
using SharpRaven.Data;

namespace Services
{
    public class RegistryFileUtils
    {
        private readonly ILog _logger;
        #region Constructor

        public RegistryFileUtils(ILog logger)
        {
            _logger = logger;
        }

        #endregion Constructor

        #region Native imports

        public const int MAX_PATH = 260;
        public const int MAX_ALTERNATE = 14;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll")]
        public static extern bool FindClose(IntPtr hFindFile);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public FileAttributes dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ALTERNATE)]
            public string cAlternate;
        }


        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string localName,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
            ref int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 GetFileAttributes(string lpFileName);
        #endregion Native imports

        #region Member functions

        /// <summary>
        /// Checks if a Path exists. This can be an environmental path, network path, raw path including variables. etc
        /// </summary>
        /// <param name="fPath">Path of the file/folder to be checked</param>
        /// <returns>True if the path exits, false otherwise</returns>
        
        public bool FileExistsInPATH(string fPath, bool ignoreExternalDrives = false)
        {
            bool bResult = false;

            try
            {
                // Paths that start with none of the shredding drives count as existing, so entries
                // on other drives are never reported as missing.
                if (ignoreExternalDrives)
                {
                    bool bFound = false;
                    foreach (SpywareOptionInfo spyInfo in PCUtils.GetDrivesForShredding())
                    {
                        // Only the first entry of Paths is compared, and the match is a
                        // case-insensitive prefix, so a drive path of "c:" also matches "c:abc".
                        if (fPath.ToLower().StartsWith(spyInfo.Paths[0].ToLower()))
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (bFound == false)
                        return true; // Skipped as it was detected not to be a file on system drive
                }

                var strbuf = new StringBuilder(fPath);

                bool isUncPath = fPath.StartsWith(@"\\");

                //Remove all double /
                strbuf.Replace(@"\\", @"\");
                if (isUncPath)
                    strbuf.Insert(0, @"\");
                
                //Replace NULL characters
                strbuf.Replace('\0'.ToString(), ""); 

                fPath = strbuf.ToString();
                bResult = CustomFileExists(fPath);

                if (!bResult)
                {
                    // Splitting on quotes lets a quoted program path be found apart from its
                    // arguments; for "\"C:\a b\x.exe\" /s" the second token is "C:\a b\x.exe".
                    foreach (string tokFilePath in fPath.Split('"'))
                    {
                        bResult = CustomFileExists(tokFilePath);
                        if (bResult)
                        {
                            break;
                        }

                        bResult = CustomFolderExists(tokFilePath);
                        if (bResult)
                            break;
                    }

                    //Remove all double quotes
                    strbuf.Replace("\"", ""); 
                    fPath = strbuf.ToString();
                }


                //Split with space
                if (!bResult)
                {
                    // A space split only finds files whose path has no spaces; "C:\Program
                    // Files\x.exe" breaks into tokens that exist on their own.
                    foreach (string tokFilePath in fPath.Split(' '))
                    {
                        bResult = CustomFileExists(tokFilePath);
                        if (bResult)
                        {
                            break;
                        }
                    }
                }

                //Check whether file exists in PATH
                if (!bResult)
                {
                    // Only the file name part of fPath is joined onto each PATH folder, so
                    // "foo\bar.exe" is looked up as "<dir>\bar.exe".
                    foreach (String exeSysPathDir in Environment.GetEnvironmentVariable("PATH").Split(System.IO.Path.PathSeparator))
                    {
                        String systemExecPath = System.Environment.ExpandEnvironmentVariables(exeSysPathDir);
                        if (systemExecPath.Length > 0)
                        {
                            if (!systemExecPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                systemExecPath = systemExecPath + System.IO.Path.DirectorySeparatorChar;

                            bResult = CustomFileExists(systemExecPath + System.IO.Path.GetFileName(fPath));
                            if (bResult)
                                break;
                        }
                    }
                }

                if (!bResult)
                {
                    // Any entry naming rundll32.exe counts as existing without looking at the DLL
                    // it loads.
                    if (fPath.Contains("rundll32.exe"))
                        bResult = true;
                }

                // Each fallback below runs only when every earlier one failed, so their order
                // decides which path form wins and how many disk lookups a miss costs.
                if (!bResult)
                {
                    //LastIndexOf
                    int idx = fPath.ToLower().LastIndexOf(".exe");
                    // The test is idx > 0, so an ".exe" at the very start is ignored; the cut
                    // keeps four characters past idx, so "C:\a.exe -x" becomes "C:\a.exe".
                    if (idx > 0) //Check and take the last portion of the path
                    {
                        //From 0 to end of idx, as we remove the text after .exe 
                        string sSubPath = fPath.Substring(0, idx + 4);

                        bResult = CustomFileExists(sSubPath);
                    }
                }

                // IndexOf finds the first ".exe", which covers a command line where a later
                // argument also ends in ".exe".
                if (!bResult)
                {
                    //IndexOf
                    int idx = fPath.ToLower().IndexOf(".exe");
                    if (idx > 0) //Check and take the first portion of the path
                    {
                        //From 0 to end of idx, as we remove the text after .exe 
                        string sSubPath = fPath.Substring(0, idx + 4);

                        bResult = CustomFileExists(sSubPath);
                    }
                }

                if (!bResult)
                {
                    //LastIndexOf
                    int idx = fPath.LastIndexOf(".dll");
                    // Unlike the ".exe" searches, this one is case-sensitive, so ".DLL" is not
                    // matched.
                    if (idx > 0) //Check and take the last portion of the path
                    {
                        //From 0 to end of idx, as we remove the text after .dll 
                        string sSubPath = fPath.Substring(0, idx + 4);

                        bResult = CustomFileExists(sSubPath);
                    }
                }


                if (!bResult)
                {
                    //Check whether file exists in PATH
                    foreach (string exeSysPathDir in Environment.GetEnvironmentVariable("PATH").Split(' '))
                    {
                        string systemExecPath = System.Environment.ExpandEnvironmentVariables(exeSysPathDir);
                        if (systemExecPath.Length > 0)
                        {
                            if (!systemExecPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                systemExecPath = systemExecPath + System.IO.Path.DirectorySeparatorChar;

                            bResult = CustomFileExists(systemExecPath + System.IO.Path.GetFileName(fPath));
                            if (bResult)
                                break;
                        }
                    }
                }

                //Split with space
                if (!bResult)
                {

                    //Check whether file exists in PATH
                    foreach (string sExePath in fPath.Split(' '))
                    {
                        // Each space token is tried against every PATH folder, so the cost grows
                        // with tokens times PATH entries.
                        foreach (string exeSysPathDir in Environment.GetEnvironmentVariable("PATH").Split(System.IO.Path.PathSeparator))
                        {
                            string systemExecPath = System.Environment.ExpandEnvironmentVariables(exeSysPathDir);
                            if (systemExecPath.Length > 0)
                            {
                                if (!systemExecPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                    systemExecPath = systemExecPath + System.IO.Path.DirectorySeparatorChar;

                                bResult = CustomFileExists(systemExecPath + System.IO.Path.GetFileName(sExePath));
                                if (bResult)
                                    break;
                            }
                        }
                        if (bResult)
                            break;
                    }
                }

                //Split with comma
                if (!bResult)
                {
                    foreach (string tokFilePath in fPath.Split(','))
                    {
                        bResult = CustomFileExists(tokFilePath);
                        if (bResult)
                        {
                            break;
                        }
                    }
                }

                //Check whether file exists in font
                if (!bResult)
                {
                    // Contains on the extension also matches longer extensions holding "ttf" or
                    // "ttc".
                    if (Path.GetExtension(fPath.ToLower()).Contains(@"ttf") || Path.GetExtension(fPath.ToLower()).Contains(@"ttc"))
                    {
                        string winFontPath = Environment.GetEnvironmentVariable("SystemRoot") + "\\Fonts\\" + fPath;
                        bResult = System.IO.File.Exists(winFontPath);
                    }
                }

                if (!bResult)
                {
                    string sPath = fPath;

                    if (sPath.Contains("Program Files (x86)"))
                    {
                        sPath = sPath.Replace("Program Files (x86)", "Program Files");
                        bResult = System.IO.File.Exists(sPath);
                    }
                }

                // Check in Sysnative
                if (!bResult)
                {
                    // Lowercasing before the replace means the whole path checked here is
                    // lowercase; NTFS lookups are case-insensitive, so this still finds the file.
                    bResult = System.IO.File.Exists(fPath.ToLower().Replace("\\system32", "\\sysnative"));
                }
                
                // Check in SysWow64
                if (!bResult)
                {
                    bResult = System.IO.File.Exists(fPath.ToLower().Replace("\\system32", "\\syswow64"));
                }
                
                // Check in system32
                if (!bResult)
                {
                    GenericFileScanUtils scanUtils = new GenericFileScanUtils(_logger);
                    bResult = System.IO.File.Exists(scanUtils.GetWindowsFolder() + @"\system32\" + fPath);
                }

                // Check in SysWow64
                if (!bResult)
                {
                    GenericFileScanUtils scanUtils = new GenericFileScanUtils(_logger);
                    bResult = System.IO.File.Exists(scanUtils.GetWindowsFolder() + @"\syswow64\" + fPath);
                }

                // Check in windows Fonts
                if (!bResult)
                {
                    GenericFileScanUtils scanUtils = new GenericFileScanUtils(_logger);
                    bResult = System.IO.File.Exists(scanUtils.GetWindowsFolder() + @"\Fonts\" + fPath);
                }

                // Fix for Launch windows feature
                if (!bResult)
                {
                    GenericFileScanUtils scanUtils = new GenericFileScanUtils(_logger);
                    string sPath = fPath;
                    string windowsFolder = scanUtils.GetWindowsFolder();

                    sPath = sPath.Replace("%SystemRoot%", windowsFolder);

                    bResult = System.IO.File.Exists(sPath);
                }

                // Check in network
                if (!bResult)
                {
                    bResult = this.IsValidNetworkPath(fPath);
                }

                // Check directly
                if (System.IO.File.Exists(fPath) || System.IO.Directory.Exists(fPath))
                {
                    return true; //File exists
                }

                return bResult;
            }
            catch (Exception)
            {
                return false;
            }


        }

        /// <summary>
        /// Returns the first quote-delimited token that is an existing file, or an empty string
        /// when none is found or an exception is thrown.
        /// </summary>
        public String parseRawPath(String rawPath)
        {
            try {
                foreach (string tokFilePath in rawPath.Split('"'))
                {
                    if (this.CustomFileExists(tokFilePath))
                    {
                        return tokFilePath;
                    }
                }
            } catch(Exception) {}
            return "";
        }


        /// <summary>
        /// Checks if a Directory exists.
        /// </summary>
        /// <param name="fPath">Path of the directory to be checked</param>
        /// <returns>True if the directory exits, false otherwise</returns>
        public bool DirectoryExists(string fPath)
        {
            bool bResult;
            try
            {
                //Formerly SYS-1329
                bResult = System.IO.Directory.Exists(fPath);

                if (!bResult)
                {
                    //Formerly SYS-2772
                    foreach (string tokDirPath in fPath.Split(';'))
                    {
                        bResult = System.IO.Directory.Exists(tokDirPath);
                        if (bResult)
                        {
                            break;
                        }
                    }
                }

                if (!bResult)
                {
                    //Formerly SYS-4926
                    foreach (string tokDirPath in fPath.Split('.', '.'))
                    {
                        bResult = System.IO.Directory.Exists(tokDirPath);
                        if (bResult)
                        {
                            break;
                        }
                    }
                }

            }
            catch (Exception)
            {
                return false;
            }

            return bResult;
        }

        /// <summary>
        /// Checks if a path invalid
        /// </summary>
        /// <param name="sPath">Path to be checked</param>
        /// <returns>FALSE if the path is invalid, TRUE otherwise</returns>
        public bool isValidPath(string sPath)
        {
            //Not too big a deal as we already check for file existence
            //The bigger problem is what can you do with a regexp to remove null characters

            //Formerly SYS-2968
            if (!sPath.Contains('*') && !sPath.Contains('"') && !sPath.Contains('<') && !sPath.Contains('>') && !sPath.Contains('/') && !sPath.Contains('?') && !sPath.Contains('|'))
                return true;

            return false;
        }
        
        public bool IsPath(string path)
        {
            try
            {
                // Only strings longer than three characters starting with a drive root like "C:\"
                // qualify, so "C:\" alone returns false.
                if (path.Length > 3)
                {
                    var rg = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z]:\\$");
                    if (!rg.IsMatch(path.Substring(0, 3))) return false;

                    string directory = path.Substring(3, path.Length - 3);
                    string containedInvalidPathChars = new string(Path.GetInvalidPathChars());
                    // The colon is only forbidden after the drive prefix, since the first three
                    // characters were already checked.
                    containedInvalidPathChars += @":/?*" + "\"";

                    var containsABadCharacter =
                        new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(containedInvalidPathChars) + "]");
                    if (containsABadCharacter.IsMatch(directory))
                    {
                        return false;
                    }
                    return true;
                }
                else return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        
        /// <summary>
        /// FindFirstFile accepts wildcards, so a pattern such as "C:\*.exe" is true when any
        /// matching entry that comes first is a file.
        /// </summary>
        public bool RawFileExists(string fPath)
        {
            WIN32_FIND_DATA lpFindFileData;
            // -1 is INVALID_HANDLE_VALUE, which FindFirstFile returns when nothing matches.
            var handle = new IntPtr(-1);

            bool res = false;
            IntPtr serFileHandle = FindFirstFile(fPath, out lpFindFileData);
            if (serFileHandle != handle)
            {
                // The search handle is closed before its data is read; the struct was already
                // filled, so the attributes stay valid.
                FindClose(serFileHandle);
                if ((lpFindFileData.dwFileAttributes & FileAttributes.Directory) == 0)
                {
                    res = true;
                }
                else
                {
                    res = false;
                }
            }
            return res;
        }

        //Here we first check the normal path and try sysnative

        /// <summary>
        /// Confirms if a file exists in the given file path (and also in sysnative folder).
        /// </summary>
        /// <param name="fPath">Raw Path of the file to be checked</param>
        /// <returns>True if the path exits, false otherwise</returns>
        public bool CustomFileExists(string fPath)
        {
            bool res = false;
            res = this.RawFileExists(fPath);

            if (!res)
            {
                // A 32-bit process on 64-bit Windows is redirected from system32 to SysWOW64;
                // sysnative reaches the real 64-bit folder.
                fPath = fPath.ToLower().Replace("\\system32", "\\sysnative");
                res = this.RawFileExists(fPath);
            }

            return res;
        }


        public bool CustomFolderExists(string fPath)
        {
            WIN32_FIND_DATA lpFindFileData;
            var handle = new IntPtr(-1);

            bool res = false;

            // Unlike CustomFileExists, the sysnative form is the only one tried, so a path under
            // system32 is never checked as written.
            fPath = fPath.ToLower().Replace("\\system32", "\\sysnative");

            IntPtr serFileHandle = FindFirstFile(fPath, out lpFindFileData);
            if (serFileHandle != handle)
            {
                FindClose(serFileHandle);
                if ((lpFindFileData.dwFileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    res = true;
                }
                else
                {
                    res = false;
                }
            }
            return res;
        }


        /// <summary>
        /// Returns 0 for missing paths and directories.
        /// </summary>
        public uint CustomFileSize(string fPath)
        {
            WIN32_FIND_DATA lpFindFileData;
            var handle = new IntPtr(-1);

            uint resSize = 0;

            fPath = fPath.ToLower().Replace("\\system32", "\\sysnative");

            IntPtr serFileHandle = FindFirstFile(fPath, out lpFindFileData);
            if (serFileHandle != handle)
            {
                FindClose(serFileHandle);
                if ((lpFindFileData.dwFileAttributes & FileAttributes.Directory) == 0)
                {
                    // The high and low halves are added rather than combined as high*2^32+low, so
                    // this is only the true size for files under 4 GB.
                    resSize = lpFindFileData.nFileSizeHigh + lpFindFileData.nFileSizeLow;
                }
                else
                {
                    resSize = 0;
                }
            }
            return resSize;
        }

        /// <summary>
        /// Returns the static root key for the first path segment, or null for null, unknown or
        /// abbreviated names like "HKLM"; the subkey part is discarded.
        /// </summary>
        public RegistryKey getRootKeyFromStringKey(string fullRegistryPath)
        {
            try {
                if (fullRegistryPath == null)
                    return null;

                // Trimming first means "\HKEY_USERS\x\" yields root "HKEY_USERS", and an empty
                // result leaves the root null.
                fullRegistryPath = fullRegistryPath.TrimStart('\\');
                fullRegistryPath = fullRegistryPath.TrimEnd('\\');

                // get the top level key (HKLM, etc. )
                int indexOfBackslash = fullRegistryPath.IndexOf(@"\");
                string rootKey = fullRegistryPath;
                if (indexOfBackslash > 0)
                {
                    rootKey = fullRegistryPath.Substring(0, indexOfBackslash);
                    string _ = fullRegistryPath.Substring(indexOfBackslash + 1);
                }
                RegistryKey HKLM = null;
                if (rootKey.Length > 0)
                {
                    switch (rootKey.ToUpper())
                    {
                        case "HKEY_CLASSES_ROOT":
                            HKLM = Registry.ClassesRoot;
                            break;
                        case "HKEY_CURRENT_CONFIG":
                            HKLM = Registry.CurrentConfig;
                            break;
                        case "HKEY_CURRENT_USER":
                            HKLM = Registry.CurrentUser;
                            break;
                        case "HKEY_LOCAL_MACHINE":
                            HKLM = Registry.LocalMachine;
                            break;
                        case "HKEY_PERFORMANCE_DATA":
                            HKLM = Registry.PerformanceData;
                            break;
                        case "HKEY_USERS":
                            HKLM = Registry.Users;
                            break;
                    }
                }
                return HKLM;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The caller owns the returned key and should dispose it; null means an unknown root, a
        /// missing subkey or a failure.
        /// </summary>
        public RegistryKey OpenSubKeyByString(string fullRegistryPath)
        {
            try
            {
                if (fullRegistryPath == null)
                    return null;

                fullRegistryPath = fullRegistryPath.TrimStart('\\');
                fullRegistryPath = fullRegistryPath.TrimEnd('\\');

                // get the top level key (HKLM, etc. )
                int indexOfBackslash = fullRegistryPath.IndexOf(@"\");
                string rootKey = fullRegistryPath;
                string subKey = "";
                if (indexOfBackslash > 0)
                {
                    rootKey = fullRegistryPath.Substring(0, indexOfBackslash);
                    subKey = fullRegistryPath.Substring(indexOfBackslash + 1);
                }
                RegistryKey HKLM = null;
                RegistryHive hive = RegistryHive.ClassesRoot;
                if (rootKey.Length > 0)
                {
                    switch (rootKey.ToUpper())
                    {
                        case "HKEY_CLASSES_ROOT":
                            HKLM = Registry.ClassesRoot;
                            hive = RegistryHive.ClassesRoot;
                            break;
                        case "HKEY_CURRENT_CONFIG":
                            HKLM = Registry.CurrentConfig;
                            hive = RegistryHive.CurrentConfig;
                            break;
                        case "HKEY_CURRENT_USER":
                            HKLM = Registry.CurrentUser;
                            hive = RegistryHive.CurrentUser;
                            break;
                        case "HKEY_LOCAL_MACHINE":
                            HKLM = Registry.LocalMachine;
                            hive = RegistryHive.LocalMachine;
                            break;
                        case "HKEY_PERFORMANCE_DATA":
                            HKLM = Registry.PerformanceData;
                            hive = RegistryHive.PerformanceData;
                            break;
                        case "HKEY_USERS":
                            HKLM = Registry.Users;
                            hive = RegistryHive.Users;
                            break;
                    }
                    if (HKLM != null)
                    {
                        // The 64-bit view is opened so a 32-bit process reads the same keys as
                        // 64-bit tools instead of the WOW6432Node copies; the static key only
                        // marks that the root name was recognised.
                        HKLM = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(subKey);
                    }
                }
                return HKLM;
            }
            catch (Exception e)
            {
                CrashReporter.Report(e, ErrorLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// The first two characters are taken as a drive name like "Z:", and the mapped share
        /// replaces the drive root.
        /// </summary>
        public bool IsValidNetworkPath(string path)
        {
            try
            {
                StringBuilder sb = new StringBuilder(512);
                Int32 size = sb.Capacity;

                // The return code is ignored; an unmapped drive leaves the buffer empty, which
                // falls through to false.
                WNetGetConnection(path.Substring(0, 2), sb, ref size);
                String uncRoot = sb.ToString();
                if (!string.IsNullOrEmpty(uncRoot))
                {
                    // For "Z:\dir\a.txt" the root is "Z:\", so the remainder is "dir\a.txt",
                    // joined to the share path.
                    var pathRoot = new DirectoryInfo(path).Root.FullName;
                    var filePath = path.Substring(pathRoot.Length, (path.Length - pathRoot.Length));
                    var finalPath = System.IO.Path.Combine(uncRoot.TrimEnd(), filePath);
                    return System.IO.Directory.Exists(finalPath) || System.IO.File.Exists(finalPath);
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        
        #endregion Member functions

    }
}
