/*
 * Collects machine details for display and identification, mostly from the first row of a WMI
 * query or from the registry, and turns any failure into a fixed placeholder string instead of
 * throwing. Popup timing rests on one shell call, SHQueryUserNotificationState, whose state codes
 * three predicates read differently. WaitUntilUserCanBeInterrupted polls the broadest of these
 * predicates until it clears or a deadline passes. Folder and drive lists are built as
 * SpywareOptionInfo entries whose RegistrySettingsKey comes from a fixed name or a drive letter.
 * GetFileList walks a directory tree lazily, while the service count and idle time are read
 * straight from the system.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Win32;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Localization;
using Services.Models.Antispyware;
using Services.Utils;
using SharpRaven.Data;

namespace Services {
    /// <summary>
    /// A utilities class to determine ram/cpu/os information
    /// </summary>
    public static class PCUtils {
        //C# declaration
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out int state);

        //Based on the msdn pInvoke docs: http://msdn.microsoft.com/en-us/library/ms724947(VS.85).aspx
        //and http://msdn.microsoft.com/en-us/library/aa469826.aspx
        //return values according to http://msdn.microsoft.com/en-us/library/bb762511(VS.85).aspx
        const int QUNS_NOT_PRESENT = 1;  
        /// <summary>
        /// Each constant matches a state the shell call writes to its out parameter. A value
        /// outside 1 to 7 falls to the default branches below, which treat it as neither busy nor
        /// full screen.
        /// </summary>
        const int QUNS_BUSY = 2;
        const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
        const int QUNS_PRESENTATION_MODE = 4;
        const int QUNS_ACCEPTS_NOTIFICATIONS = 5;
        const int QUNS_QUIET_TIME = 6;
        const int QUNS_APP = 7;

        /// <summary>
        /// Returns true when the user is actively using a full-screen application
        /// (game, fullscreen window, presentation), i.e. when showing a popup at
        /// that moment would interrupt them. This goes beyond the simple Game Mode
        /// check, fullscreen apps are detected too.
        /// When an error occurs in the detection code we answer "not busy" so users
        /// who are not using fullscreen apps always get the popups.
        /// </summary>
        /// <param name="reason">If busy, why: short human readable reason, null otherwise.</param>
        /// <returns></returns>
        public static bool IsUserBusyForPopups(out string reason) {
            // reason is an out parameter, so it must be set on every path; it stays null whenever
            // the method returns false.
            reason = null;

            // Game Mode: the user explicitly silenced popups, never show them
            if(Modes.ModesService.PopupsSilenced) {
                // Game Mode is checked before the shell query, so it applies whatever state
                // Windows reports.
                reason = "Game Mode";
                return true;
            }

            try {
                int userNotificationState;
                // The call returns an HRESULT; any non-zero value means the state cannot be relied
                // on.
                if(SHQueryUserNotificationState(out userNotificationState) != 0) {
                    // call failed -> don't block popups
                    return false;
                }

                // Every listed state except QUNS_ACCEPTS_NOTIFICATIONS counts as busy here,
                // including a locked PC and quiet time, which IsFullScreenAppRunning does not
                // count.
                switch(userNotificationState) {
                    case QUNS_ACCEPTS_NOTIFICATIONS:
                        return false; // normal desktop use -> popups allowed
                    case QUNS_NOT_PRESENT:
                        reason = "PC locked or screen saver";
                        return true;
                    case QUNS_BUSY:
                        reason = "full-screen app";
                        return true;
                    case QUNS_RUNNING_D3D_FULL_SCREEN:
                        reason = "full-screen game";
                        return true;
                    case QUNS_PRESENTATION_MODE:
                        reason = "presentation";
                        return true;
                    case QUNS_QUIET_TIME:
                        reason = "Windows quiet time";
                        return true;
                    case QUNS_APP:
                        reason = "full-screen Store app";
                        return true;
                    default:
                        return false;
                }
            } catch(Exception) {
                // detection error -> don't block popups
                return false;
            }
        }

        /// <summary>
        /// Returns true only when Windows reports "quiet time" and notifications are
        /// suppressed by the OS.
        /// This is used to decide whether to defer a popup until the user is back at
        /// the desktop. It deliberately does NOT block on plain fullscreen use (media
        /// players, borderless games) — those continue to receive popups.
        /// </summary>
        public static bool IsQuietTime() {
            try {
                int userNotificationState;
                // The && short-circuits, so the state is compared only when the call returned
                // zero. Every other state, including the full-screen ones, yields false.
                return SHQueryUserNotificationState(out userNotificationState) == 0 && userNotificationState == QUNS_QUIET_TIME;
            } catch(Exception) {
                return false; // detection error -> don't delay popups
            }
        }

        /// <summary>
        /// Returns true when a full-screen application is running (exclusive fullscreen game,
        /// borderless fullscreen game/app, full-screen Store app or presentation mode).
        /// When an error occurs in the detection code we answer false so popups are never blocked.
        /// </summary>
        public static bool IsFullScreenAppRunning() {
            try {
                int userNotificationState;
                if(SHQueryUserNotificationState(out userNotificationState) != 0) {
                    // call failed -> assume nothing is running in full screen
                    return false;
                }

                // Only the four states where something fills the screen return true. Unlike
                // IsUserBusyForPopups, a locked PC and quiet time are excluded and Game Mode is
                // not consulted.
                switch(userNotificationState) {
                    case QUNS_BUSY:
                    case QUNS_RUNNING_D3D_FULL_SCREEN:
                    case QUNS_PRESENTATION_MODE:
                    case QUNS_APP:
                        return true; // a full-screen app is running
                    default:
                        return false; // QUNS_ACCEPTS_NOTIFICATIONS, QUNS_NOT_PRESENT, QUNS_QUIET_TIME
                }
            } catch(Exception) {
                // detection error -> never block popups
                return false;
            }
        }

        /// <summary>
        /// Blocks (polling) until the user can be interrupted by a popup: no busy state
        /// and no full-screen application. Returns true when safe to show a popup,
        /// false when maxWait elapsed while the user was still busy (defer the popup).
        /// </summary>
        public static bool WaitUntilUserCanBeInterrupted(TimeSpan maxWait, ILog logger = null) {
            // The deadline is fixed once from UTC time, so the total wait does not grow with the
            // number of polls and local clock changes do not move it.
            DateTime deadline = DateTime.UtcNow + maxWait;
            string reason;
            bool loggedWaiting = false;
            // The busy check comes first, so a user who is not busy gets true at once, with no
            // sleep and no log entry. reason is refreshed on every poll, but only the first value
            // is logged.
            while(IsUserBusyForPopups(out reason)) {
                if(!loggedWaiting) {
                    try {
                        // A throwing logger is ignored so it cannot abort the wait; the flag keeps
                        // the message to one entry per call.
                        if(logger != null) logger.Info("[PCUtils] user busy (" + reason + "), waiting before showing a popup");
                    } catch(Exception) { }
                    loggedWaiting = true;
                }

                // The deadline is tested only after a busy check and before sleeping, so the wait
                // can overrun maxWait by up to one sleep. Example: with maxWait of 60 seconds the
                // checks run at about 0, 30 and 60 seconds, and false returns at the third check
                // if the user is still busy. A zero maxWait returns false at the first busy check.
                if(DateTime.UtcNow >= deadline) {
                    return false;
                }

                // Thread.Sleep blocks the calling thread for 30 seconds between polls, so that
                // thread does nothing else during the whole wait.
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }

            return true;
        }

        /// <summary>
        /// Method for getting the operating system + version
        /// </summary>
        /// <returns></returns>
        public static string GetOperatingSystem() {
            // WMI is the first source; any exception from the query switches to the registry and
            // Environment path in the catch.
            try {
                //We do this method as a fall back so it is more accurate for a 32bit
                //OS on a 64-bit HDD
                using(ManagementObjectSearcher mgmtObject =
                    new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using(ManagementObjectCollection osCollection = mgmtObject.Get()) {
                    // Only the first Win32_OperatingSystem row's Caption is used, and the bitness
                    // comes from Environment rather than WMI. A missing Caption becomes null through
                    // the as-cast, which concatenates as empty text, leaving only the bitness suffix.
                    string os = (osCollection
                                        .Cast<ManagementObject>()
                                        .Select(o => o.GetPropertyValue("Caption"))
                                        .FirstOrDefault() as string) + " " + (Environment.Is64BitOperatingSystem ? 64 : 32) + " Bit";

                    return os;
                }
            } catch(Exception) {
                // In the fallback, the registry-based friendly name is used; if it is empty, the
                // Environment.OSVersion text is used instead. The same bitness suffix is always
                // added.
                string osName = GetOSFriendlyName();
                if(osName == "") {
                    osName = Environment.OSVersion.ToString();
                }

                return osName + " " + (Environment.Is64BitOperatingSystem ? 64 : 32) + " Bit";
            }
        }

        /// <summary>
        /// Returns the name of the CPu
        /// </summary>
        /// <returns></returns>
        public static string GetProcessorName() {
            // Only the first processor row's Name is returned, so a multi-socket machine reports
            // one name. With no rows, FirstOrDefault gives null without throwing, so the result is
            // null rather than the placeholder text.
            try {
                //Retrieving CPU Name
                //Initializing MangamentObjectSearcher class with the name space and the query you want to run
                ManagementObjectSearcher mgmtObject =
                    new ManagementObjectSearcher("SELECT * from Win32_Processor");
                ManagementObjectCollection mgmtObjCollection = mgmtObject.Get();

                //Iterating through the collection and fetch CPU name: Notice the difference between Object 
                //and Property
                return (mgmtObject.Get()
                                  .Cast<ManagementObject>()
                                  .Select(p => p.GetPropertyValue("Name"))
                                  .FirstOrDefault() as string);
            } catch(Exception) {
                return "Unknown Processor";
            }
        }

        /// <summary>
        /// Gets the computer name
        /// </summary>
        /// <returns></returns>
        public static string GetComputerName() {
            string computerName = "";
            try {
                computerName = Environment.MachineName.ToString();
            } catch(Exception) {
                computerName = "_UNKNOWN_";
            }

            return computerName;
        }

        /// <summary>
        /// Creates a unique machine name based on the system product key number in the registry
        /// </summary>
        /// <returns></returns>
        public static string GetMachineUniqueId() {
            try {
                string machineId = "";

                try {
                    // The logger for RegistryRepairUtils is resolved from the Autofac container
                    // through the service locator. If either is not set up, the exception ends in
                    // the outer catch.
                    RegistryRepairUtils repair = new RegistryRepairUtils(ServiceLocator.Current.GetInstance<IContainer>().Resolve<ILog>());
                    // The path string joins the hive's name, HKEY_LOCAL_MACHINE, with the
                    // CurrentVersion subkey.
                    RegistryKey prodId = repair.OpenSubKeyByString(Microsoft.Win32.Registry.LocalMachine.Name + @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);

                    if(prodId != null) {
                        object digitalProductId = prodId.GetValue("DigitalProductId");

                        if(digitalProductId != null) {
                            // The cast needs DigitalProductId to be a binary value; any other type
                            // throws into the outer catch. If the key or the value is missing,
                            // machineId stays empty and is hashed anyway.
                            machineId = DecodeProductKey((byte[]) digitalProductId);
                        }
                    }
                } catch(Exception) {
                    throw;
                }

                // The identifier returned is the result of MD5Utils.ComputeHash on the decoded
                // text, not the text itself.
                return MD5Utils.ComputeHash(machineId);
            } catch(Exception) {
                return "Unknown Processor";
            }
        }

        /// <summary>
        /// Gets the processor speed formatted for Ghz
        /// </summary>
        /// <returns></returns>
        public static string GetProcessorSpeed() {
            try {
                ManagementObjectSearcher mgmtObject =
                    new ManagementObjectSearcher("SELECT MaxClockSpeed from Win32_Processor");
                ManagementObjectCollection mgmtObjCollection = mgmtObject.Get();

                // MaxClockSpeed is unboxed to uint, so a null or any other type throws and the
                // method returns the empty string. The megahertz figure is divided by 1000: 3400
                // becomes 3.4 and prints as 3.40 GHZ. N2 follows the current culture, so some
                // cultures show 3,40.
                double clock = (uint) (mgmtObject.Get()
                                                 .Cast<ManagementObject>()
                                                 .Select(p => p.GetPropertyValue("MaxClockSpeed"))
                                                 .FirstOrDefault()) / 1000.0;

                return clock.ToString("N2") + " GHZ";
            } catch(Exception) {
                return "";
            }
        }

        /// <summary>
        /// Returns the graphical processing unit on the system
        /// </summary>
        /// <returns></returns>
        public static string GetGrapficProcessorName() {
            try {
                ManagementObjectSearcher mgmtObject =
                    new ManagementObjectSearcher("SELECT * FROM Win32_DisplayConfiguration");
                // Description is read from the first display configuration row only; with no rows
                // the result is null, not the Unknown text.
                return (mgmtObject.Get()
                                  .Cast<ManagementObject>()
                                  .Select(g => g.GetPropertyValue("Description"))
                                  .FirstOrDefault() as string);
            } catch(Exception) {
                return "Unknown";
            }
        }

        /// <summary>
        /// Returns the amount of ram installed on the system
        /// </summary>
        /// <returns></returns>
        public static string GetRam(bool showRam = true) {
            try {
                ulong mem = 0;
                ManagementObjectSearcher mgmtObject =
                    new ManagementObjectSearcher("Select * From Win32_PhysicalMemory");
                // The Capacity of every memory module is added up, so several sticks count
                // together.
                foreach(ManagementObject memory in mgmtObject.Get()) {
                    mem += (UInt64) memory.GetPropertyValue("Capacity");
                }

                // Integer division truncates to whole gigabytes. Two 4294967296-byte modules give
                // 8589934592 bytes and 8GB, while a total one byte smaller reports 7GB. Passing
                // showRam false drops the RAM suffix.
                ulong gb = mem / 1024 / 1024 / 1024;

                return gb + "GB" + (showRam ? " RAM" : "");
            } catch(Exception) {
                return "Unknown RAM Size";
            }
        }

        /// <summary>
        /// Returns the HDD size for Gigabytes
        /// </summary>
        /// <returns></returns>
        public static string GetTotalHDDSize() {
            try {
                ManagementObjectSearcher mgmtObject =
                    new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                // Only the first Win32_DiskDrive row's Size is used, so further disks are not
                // added in.
                object size = (mgmtObject.Get()
                                         .Cast<ManagementObject>()
                                         .Select(g => g.GetPropertyValue("Size"))
                                         .FirstOrDefault());

                //some devices (Like PC nicknames or WD Sentinel boxes) will not show the HDD so assume 0
                if(size == null) return FormatBytes(0);

                // The unboxing cast expects Size as a 64-bit unsigned value; any other type throws
                // and returns the placeholder text.
                return FormatBytes((ulong) size);
            } catch(Exception) {
                return "Unknown Disk Size";
            }
        }

        /// <summary>
        /// Converts a number of bytes into a readable string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        static string FormatBytes(ulong bytes) {
            string[] Suffix = {"B", "KB", "MB", "GB", "TB"};
            int i;
            // dblSByte starts as the raw count, so values below 1024 print as whole bytes, for
            // example 0 B for a missing disk size.
            double dblSByte = bytes;
            // Each pass divides bytes by 1024 in integer steps and keeps only the last quotient as
            // a double, so i ends at the unit index. Example: 1536 takes one pass and gives 1.5
            // KB. 1610612736 takes three passes (1572864, then 1536, then 1.5) and gives 1.5 GB.
            for(i = 0; i < Suffix.Length && bytes >= 1024; i++, bytes /= 1024) {
                dblSByte = bytes / 1024.0;
            }

            // The 0.## format shows at most two decimals and drops trailing zeros, so 1.50 prints
            // as 1.5 and 2.0 as 2.
            return String.Format("{0:0.##} {1}", dblSByte, Suffix[i]);
        }
        /// <summary>
        /// Reads a string value below HKEY_LOCAL_MACHINE. It returns the empty string when the key
        /// is absent or when opening, reading or casting throws; callers take the empty string to
        /// mean not found.
        /// </summary>
        private static string HKLM_GetString(string path, string key) {
            try {
                using(RegistryKey rk = Registry.LocalMachine.OpenSubKey(path)) {
                    if(rk == null) return "";
                    return (string) rk.GetValue(key) ?? "";
                }
            } catch(Exception) {
                return "";
            }
        }
        private static string GetOSFriendlyName() {
            string result = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string spLevel = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");

            // No prefix is added when the name already starts with Microsoft, and the service pack
            // text is added only when present. Example: Windows 7 Professional with Service Pack 1
            // becomes Microsoft Windows 7 Professional Service Pack 1.
            if(result != "") {
                return (result.StartsWith("Microsoft") ? "" : "Microsoft ") + result +
                       (spLevel != "" ? " " + spLevel : "");
            }

            return "";
        }
        /// <summary>
        /// Treats a run of DigitalProductId bytes as one number with its most significant byte
        /// last, and rewrites it in base 24 using the digits table. The result is 29 characters in
        /// five-character groups joined by dashes. A value shorter than 68 bytes throws on
        /// indexing, and the caller's catch absorbs that.
        /// </summary>
        private static string DecodeProductKey(byte[] digitalProductId) {
            const int keyStartIndex = 52;
            const int keyEndIndex = keyStartIndex + 15;
            char[] digits = new char[] {
                'B', 'C', 'D', 'F', 'G', 'H', 'J', 'K', 'M', 'P', 'Q', 'R', 'T', 'V', 'W', 'X', 'Y', '2', '3', '4', '6',
                '7', '8', '9'
            };
            const int decodeLength = 29;
            const int decodeStringLength = 15;
            char[] decodedChars = new char[decodeLength];
            ArrayList hexPid = new ArrayList();
            // Copies the bytes at indices 52 through 67 inclusive into an ArrayList that the loop
            // below rewrites in place.
            for(int i = keyStartIndex; i <= keyEndIndex; i++) {
                hexPid.Add(digitalProductId[i]);
            }

            // Positions are filled from the end backwards. Index i gets a dash whenever i+1 is a
            // multiple of 6, so indices 5, 11, 17 and 23 hold dashes and the other 25 hold key
            // characters.
            for(int i = decodeLength - 1; i >= 0; i--) {
                // Every sixth char is a separator.
                if((i + 1) % 6 == 0) {
                    decodedChars[i] = '-';
                } else {
                    // Do the actual decoding.
                    int digitMapIndex = 0;
                    // One pass divides the 15-byte number by 24, going from index 14 down to index
                    // 0; the remainder left after index 0 is the next base-24 digit. Each step
                    // overwrites decodedChars[i], so only the value from the final j = 0 step
                    // remains.
                    for(int j = decodeStringLength - 1; j >= 0; j--) {
                        // The carried remainder is shifted up one byte and joined with the current
                        // byte. Example: remainder 5 with byte 0x10 gives 5*256+16 = 1296, so 54
                        // is stored back and the new remainder is 0.
                        int byteValue = (digitMapIndex << 8) | (byte) hexPid[j];
                        hexPid[j] = (byte) (byteValue / 24);
                        digitMapIndex = byteValue % 24;
                        decodedChars[i] = digits[digitMapIndex];
                    }
                }
            }

            return new string(decodedChars);
        }

        /// <summary>
        /// Drops null or blank entries, trims whitespace and trailing slashes, then removes
        /// case-insensitive duplicates, keeping the first one seen. Example: C:\Program Files,
        /// c:\program files\ and C:\Program Files (x86) give two entries.
        /// </summary>
        internal static string[] ProgramFilesFolders(string programW6432, string programFiles, string programFilesX86) {
            // Distinct guards against duplicates when two of the folders point to the same place
            // (eg. no ProgramW6432 on 32-bit systems or on ARM Windows where Program Files already
            // is the x64 folder) - the same name would otherwise be added to the checkbox list twice.
            return new[] {programW6432, programFiles, programFilesX86}
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().TrimEnd('\\', '/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Builds the fixed folder entries first and then one entry per ready non-network drive, so
        /// drive entries always come after the folders in the list.
        /// </summary>
        public static List<SpywareOptionInfo> GetSpywareOptionViewModels() {
            List<SpywareOptionInfo> pcCheckListItems = new List<SpywareOptionInfo> {
                new SpywareOptionInfo {
                    DisplayName = Loc.T("Engine.SpywareOptions.ProgramFiles"),
                    RegistrySettingsKey = "IsProgramFilesEnabled",
                    Paths = ProgramFilesFolders(Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
                },
                new SpywareOptionInfo { DisplayName = Loc.T("Engine.SpywareOptions.Downloads"), RegistrySettingsKey = "IsDownloadsEnabled", Paths = new[] { KnownFoldersUtil.GetDownloadsFolder() } },
                new SpywareOptionInfo { DisplayName = Loc.T("Engine.SpywareOptions.Desktop"), RegistrySettingsKey = "IsDesktopEnabled", Paths = new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) } },
                new SpywareOptionInfo { DisplayName = Loc.T("Engine.SpywareOptions.AppData"), RegistrySettingsKey = "IsAppDataEnabled", Paths = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) } },
                new SpywareOptionInfo { DisplayName = Loc.T("Engine.SpywareOptions.Temp"), RegistrySettingsKey = "IsTempEnabled", Paths = new[] { Path.GetTempPath() } },
                new SpywareOptionInfo { DisplayName = Loc.T("Engine.SpywareOptions.Documents"), RegistrySettingsKey = "IsDocumentsEnabled", Paths = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) } }
            };

            // DriveType is read inside its own try because reading it can throw for some drives;
            // such drives are skipped along with network drives.
            foreach(DriveInfo drive in DriveInfo.GetDrives()) {
                try {
                    if(drive.DriveType == DriveType.Network) continue;
                } catch(Exception) {
                    continue; //drive information could not be read, we skip this one
                }

                // Only ready drives get an entry, keyed by drive letter. Example: drive C:\
                // labelled System shows as System (C:\) under IsCDriveEnabled, with C:\ as its
                // only path.
                if(drive.IsReady) {
                    try {
                        pcCheckListItems.Add(new SpywareOptionInfo{
                            DisplayName = $"{(string.IsNullOrEmpty(drive.VolumeLabel) ? drive.Name : string.Format("{0} ({1})", drive.VolumeLabel, drive.Name))}",
                            RegistrySettingsKey = $"Is{drive.Name.Substring(0, 1)}DriveEnabled",
                            Paths = new[] { drive.RootDirectory.Name },
                            IsDriveOption = true
                        });
                    } catch(Exception ex) {
                        // A drive whose label or root cannot be read is reported as a warning and
                        // left out, and the loop moves on to the next drive.
                        CrashReporter.Report(ex, ErrorLevel.Warning);
                    }
                }
            }

            return pcCheckListItems;
        }

        /// <summary>
        /// Same as <see cref="GetSpywareOptionViewModels"/> but only lists ready drives that are not
        /// CD/DVD, network, RAM, unknown or without root directory, with their free and total space
        /// </summary>
        public static List<SpywareOptionInfo> GetDrivesForShredding() {
            List<SpywareOptionInfo> driveItems = new List<SpywareOptionInfo>();

            foreach(DriveInfo drive in DriveInfo.GetDrives()) {
                //no CD/DVD drives, network shares, RAM disks or unknown drives
                if(drive.IsReady 
                    && drive.DriveType != DriveType.CDRom 
                    && drive.DriveType != DriveType.Network 
                    && drive.DriveType != DriveType.NoRootDirectory 
                    && drive.DriveType != DriveType.Ram 
                    && drive.DriveType != DriveType.Unknown) {
                    try {
                        // The Shred infix, as in IsCShredDriveEnabled, keeps these keys apart from
                        // the scan keys built in GetSpywareOptionViewModels. AvailableFreeSpace
                        // follows per-user disk quotas, so it can be lower than the drive's total
                        // free space.
                        driveItems.Add(new SpywareOptionInfo {
                            DisplayName = $"{(string.IsNullOrEmpty(drive.VolumeLabel) ? drive.Name : string.Format("{0} ({1})", drive.VolumeLabel, drive.Name))}",
                            RegistrySettingsKey = $"Is{drive.Name.Substring(0, 1)}ShredDriveEnabled",
                            Paths = new[] { drive.RootDirectory.Name },
                            IsDriveOption = true,
                            FreeSpaceInBytes = drive.AvailableFreeSpace,
                            TotalSpaceInBytes = drive.TotalSize
                        });
                    } catch(Exception ex) {
                        CrashReporter.Report(ex, ErrorLevel.Warning);
                    }
                }
            }

            return driveItems;
        }

        /// <summary>
        /// Gets a list of files in the selected rootFolderPath and matches a search pattern parameter
        /// </summary>
        /// <param name="fileSearchPattern"></param>
        /// <param name="rootFolderPath"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetFileList(string fileSearchPattern, string rootFolderPath, CancellationToken cancellationToken) {
            // Walks the tree breadth-first with a queue instead of recursion, so a deep tree does
            // not grow the call stack. As an iterator, it does nothing until the caller
            // enumerates, and its exceptions surface from MoveNext.
            Queue<string> pending = new Queue<string>();
            pending.Enqueue(rootFolderPath);
            while(pending.Count > 0) {
                // A cancel request throws OperationCanceledException to the enumerating caller
                // here, before each directory. The breaks below only cut the current directory
                // short; the throw follows at the next dequeue if directories remain.
                cancellationToken.ThrowIfCancellationRequested();
                // From here on, rootFolderPath holds the directory being processed, not the
                // starting root.
                rootFolderPath = pending.Dequeue();
                string[] tmp;
                try {
                    // The pattern filters only files, and subdirectories are queued regardless of
                    // it, so matches are found at any depth. A directory denied by access rights
                    // is skipped with its whole subtree, since its children are never queued.
                    tmp = Directory.GetFiles(rootFolderPath, fileSearchPattern);
                } catch(UnauthorizedAccessException) {
                    continue; // this directory is not accessible, skip it
                }

                for(int i = 0; i < tmp.Length; i++) {
                    if(cancellationToken.IsCancellationRequested) break;
                    yield return tmp[i];
                }

                tmp = Directory.GetDirectories(rootFolderPath);
                for(int i = 0; i < tmp.Length; i++) {
                    if(cancellationToken.IsCancellationRequested) break;
                    pending.Enqueue(tmp[i]);
                }
            }
        }

        /// <summary>
        /// Gets a count of the running services on the pc - this is used for the repairs module to determine if services are enabled
        /// or if they are missing, if they are not installed on the system the count will be 0
        /// </summary>
        public static int GetRunningServicesCount() {
            // Counts services that are Running at the moment of the call. GetServices lists
            // services but not device drivers, and a service that is absent simply adds nothing.
            return
                ServiceController.GetServices()
                                 .Where(s => s.Status == ServiceControllerStatus.Running)
                                 .Count();
        }

        #region IDLE TIME CODE
        /// <summary>
        /// Matches the Win32 LASTINPUTINFO layout: two 32-bit unsigned fields in declaration order,
        /// kept by the default sequential struct layout.
        /// </summary>
        struct LASTINPUTINFO {
            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));

            [MarshalAs(UnmanagedType.U4)]
            public UInt32 cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;
        }

        [DllImport("User32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public static uint GetIdleTimeInMilliseconds() {
            LASTINPUTINFO info = new LASTINPUTINFO();
            // GetLastInputInfo expects cbSize to be set to the structure size, 8 bytes, before the
            // call.
            info.cbSize = (uint) Marshal.SizeOf(info);
            GetLastInputInfo(ref info);

            // dwTime is the tick count of the last input. Unsigned subtraction wraps, so the
            // difference stays right across the 32-bit tick counter rollover. Example: TickCount
            // 5000 and dwTime 2000 give 3000 ms idle.
            return (uint) Environment.TickCount - info.dwTime;
        }
        #endregion
        #region SCREEN LOCK CODE
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the Win32 error code after a failed
        /// call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool LockWorkStation();
        #endregion
    }
}
