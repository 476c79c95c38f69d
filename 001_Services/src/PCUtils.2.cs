/*
 * Collects hardware and operating-system facts for display, lists folders and drives as scan and
 * shred options, and walks folder trees to enumerate files. Most lookups query WMI and return the
 * first matching instance. Every descriptive getter catches its own exceptions and returns a fixed
 * placeholder text. When WMI fails, the OS name comes from the registry through GetOSFriendlyName
 * and HKLM_GetString. The machine id is built by DecodeProductKey and then hashed. The idle-time
 * and lock calls go straight to user32 through the LASTINPUTINFO struct.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Win32;
using Services.Billing;
using Services.Infrastructure;
using Services.Infrastructure.Utils;
using Services.Interfaces;
using Services.Models;
using Services.Models.Antispyware;
using Services.Utils.Java;

using System.Security;
using SharpRaven.Data;
using Services.Utils;

namespace Services
{
    public static class PCUtils
    {
        /// <summary>
        /// Mirrors the native layout that GetLastInputInfo fills. The caller must set cbSize to the
        /// struct size before the call, as GetIdleTimeInMilliseconds does.
        /// </summary>
        private struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwTime;

            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool LockWorkStation();

        /// <summary>
        /// Takes the Caption of the first Win32_OperatingSystem instance and appends the bitness,
        /// for example "&lt;caption&gt; 64 Bit". If the query throws, it builds the name from the
        /// registry instead, and then from Environment.OSVersion if the registry gives nothing.
        /// </summary>
        public static string GetOperatingSystem()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (var results = s.Get())
                {
                    var os = results.Cast<ManagementObject>().Select(o => o.GetPropertyValue("Caption")).FirstOrDefault() as string;
                    // If Caption is missing, os is null and the concatenation still yields " 64
                    // Bit" or " 32 Bit".
                    return os + " " + (Environment.Is64BitOperatingSystem ? 64 : 32) + " Bit";
                }
            }
            catch (Exception)
            {
                string os = GetOSFriendlyName();

                if (os == "")
                    os = Environment.OSVersion.ToString();

                return os + " " + (Environment.Is64BitOperatingSystem ? 64 : 32) + " Bit";
            }
        }

        /// <summary>
        /// Returns the Name of the first Win32_Processor instance. It returns null if no instance
        /// exists or the value is not a string, and the fixed text only when the query throws.
        /// </summary>
        public static string GetProcessorName()
        {
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT * from Win32_Processor");
                var cpu_instances = searcher.Get().Cast<ManagementObject>();
                var name = cpu_instances.Select(p => p.GetPropertyValue("Name")).FirstOrDefault();
                return name as string;
            }
            catch (Exception)
            {
                return "Unknown Processor";
            }
        }

        public static string GetComputerName()
        {
            string result = "";
            try
            {
                result = Environment.MachineName.ToString();
            }
            catch (Exception)
            {
                result = "_UNKNOWN_";
            }
            return result;
        }
        /// <summary>
        /// Reads DigitalProductId from HKLM, decodes it with DecodeProductKey and returns the MD5
        /// text of the result. If the key or value is absent, prodKey stays empty and the empty
        /// string is what gets hashed.
        /// </summary>
        public static string GetMachineUniqueId(){
            try
            {
                string prodKey = "";
                try
                {
                    // The ILog is resolved through the global service locator, so the container
                    // must be built before this runs.
                    var registryRepairUtils = new RegistryRepairUtils(ServiceLocator.Current.GetInstance<IContainer>().Resolve<ILog>());
                    var registry = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);

                    if(registry != null) {
                        object productKeyObject = registry.GetValue("DigitalProductId");
                        if (productKeyObject != null)
                        {
                            prodKey = PCUtils.DecodeProductKey((byte[])productKeyObject);
                        }
                    }
                }
                catch(Exception) {
                    throw;
                }
                return MD5Utils.ComputeHash(prodKey);
            }
            catch (Exception)
            {
                return "Unknown Processor";
            }
        }
        /// <summary>
        /// MaxClockSpeed is in MHz, so dividing by 1000 gives GHz. For example, 3400 becomes "3.40
        /// GHZ". A missing value makes the unboxing cast throw, which returns "".
        /// </summary>
        public static string GetProcessorSpeed()
        {
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT MaxClockSpeed from Win32_Processor");
                var cpu_instances = searcher.Get().Cast<ManagementObject>();
                var speed = cpu_instances.Select(p => p.GetPropertyValue("MaxClockSpeed")).FirstOrDefault();
                double processorSpeed = (uint)speed / (double)1000;
                return processorSpeed.ToString("N2") + " GHZ";
            }
            catch (Exception)
            {
                return "";
            }
        }
        public static string GetGrapficProcessorName() {
            try
            {
                var videoChipSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DisplayConfiguration");
                var videoChips = videoChipSearcher.Get().Cast<ManagementObject>();
                var description = videoChips.Select(g => g.GetPropertyValue("Description")).FirstOrDefault();
                return description as string;
            }
            catch (Exception) {
                return "Unknown";
            }
        }
        /// <summary>
        /// Adds up Capacity over all memory modules and converts bytes to whole gigabytes with
        /// integer division. Two 8589934592-byte modules give "16GB RAM", and a 12.5 GB total
        /// truncates to "12GB". With showRam false, the " RAM" suffix is left off.
        /// </summary>
        public static string GetRam(bool showRam = true)
        {
            try
            {
                ulong sumOfSizes = 0;
                var searcher = new ManagementObjectSearcher("Select * From Win32_PhysicalMemory");
                var ramModules = searcher.Get().Cast<ManagementObject>();
                foreach(ManagementObject ramDevice in ramModules)
                {
                    sumOfSizes += (ulong)ramDevice.GetPropertyValue("Capacity");
                }
                return (sumOfSizes / 1024 / 1024 / 1024).ToString() + "GB" + (showRam ? " RAM": "");
            }
            catch (Exception)
            {
                return "Unknown RAM Size";
            }
        }

        /// <summary>
        /// Only the first Win32_DiskDrive instance is measured, so on a machine with several disks
        /// this is the size of one disk, not a sum. With no disk, the result is FormatBytes(0),
        /// which is "0 B".
        /// </summary>
        public static string GetTotalHDDSize()
        {
            try
            {
                var win32DiskSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                var win32DisksCount = win32DiskSearcher.Get().Cast<ManagementObject>();
                var sizeObject = win32DisksCount.Select(g => g.GetPropertyValue("Size")).FirstOrDefault();
                if (sizeObject == null)
                    return FormatBytes(0);
                return FormatBytes((ulong)sizeObject);
            }
            catch (Exception)
            {
                return "Unknown Disk Size";
            }
        }
        /// <summary>
        /// Builds six fixed folder options, followed by one option per ready drive. The Program
        /// Files option carries both the native and the x86 folder.
        /// </summary>
        public static List<SpywareOptionInfo> GetSpywareOptionViewModels()
        {
            var items = new List<SpywareOptionInfo>();
            items.Add(new SpywareOptionInfo()
            {
                DisplayName = "Program Files",
                RegistrySettingsKey = "IsProgramFilesEnabled",
                Paths = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
            });
            items.Add(new SpywareOptionInfo()
            {
                DisplayName = "Downloads",
                RegistrySettingsKey = "IsDownloadsEnabled",
                Paths = new string[] { KnownFoldersUtil.GetDownloadsFolder() }
            });
            items.Add(new SpywareOptionInfo()
            {
                DisplayName = "Desktop",
                RegistrySettingsKey = "IsDesktopEnabled",
                Paths = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }
            });
            items.Add(new SpywareOptionInfo()
            {
                DisplayName = "Application Data",
                RegistrySettingsKey = "IsAppDataEnabled",
                Paths = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) }
            });
            items.Add(new SpywareOptionInfo()
            {
                DisplayName = "Temp",
                RegistrySettingsKey = "IsTempEnabled",
                Paths = new string[] { Path.GetTempPath() }
            });
            items.Add(new SpywareOptionInfo()
            {
                DisplayName = "Documents",
                RegistrySettingsKey = "IsDocumentsEnabled",
                Paths = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) }
            });
            // For a drive named "C:\" labelled "System", the display name is "System (C:\)", the
            // settings key is "IsCDriveEnabled" and the path is "C:\". A drive whose properties
            // throw is reported as a warning and left out, so the loop carries on with the next
            // drive.
            foreach (var driveInfo in DriveInfo.GetDrives())
            {
                if (driveInfo.IsReady)
                {
                    try
                    {
                        items.Add(new SpywareOptionInfo()
                        {
                            DisplayName = string.Format("{0}", string.IsNullOrEmpty(driveInfo.VolumeLabel) ? driveInfo.Name : string.Format("{0} ({1})", driveInfo.VolumeLabel, driveInfo.Name)),
                            RegistrySettingsKey = string.Format("Is{0}DriveEnabled", driveInfo.Name.Substring(0, 1)),
                            Paths = new string[] { driveInfo.RootDirectory.Name },
                            IsDriveOption = true
                        });
                    }
                    catch (Exception ex)
                    {
                        CrashReporter.Report(ex, ErrorLevel.Warning);
                    }
                }
            }
            return items;
        }
        
        /// <summary>
        /// Of the DriveType values, only Fixed and Removable pass the filter, and the drive must
        /// also be ready. Keys take the form "Is&lt;letter&gt;ShredDriveEnabled", so they differ
        /// from the scan keys built above.
        /// </summary>
        public static List<SpywareOptionInfo> GetDrivesForShredding()
        {
            var items = new List<SpywareOptionInfo>();
            foreach (var driveInfo in DriveInfo.GetDrives())
            {
                if (driveInfo.IsReady)
                {
                    if(driveInfo.DriveType != DriveType.CDRom && driveInfo.DriveType != DriveType.Network && driveInfo.DriveType != DriveType.NoRootDirectory && driveInfo.DriveType != DriveType.Ram && driveInfo.DriveType != DriveType.Unknown)
                    {
                        try
                        {
                            // AvailableFreeSpace and TotalSize are read while the item is built.
                            // If either throws, the warning is reported and that drive gets no
                            // entry.
                            items.Add(new SpywareOptionInfo()
                            {
                                DisplayName = string.Format("{0}", string.IsNullOrEmpty(driveInfo.VolumeLabel) ? driveInfo.Name : string.Format("{0} ({1})", driveInfo.VolumeLabel, driveInfo.Name)),
                                RegistrySettingsKey = string.Format("Is{0}ShredDriveEnabled", driveInfo.Name.Substring(0, 1)),
                                Paths = new string[] { driveInfo.RootDirectory.Name },
                                IsDriveOption = true,
                                FreeSpaceInBytes = driveInfo.AvailableFreeSpace,
                                TotalSpaceInBytes = driveInfo.TotalSize
                            });
                        }
                        catch (Exception ex)
                        {
                            CrashReporter.Report(ex, ErrorLevel.Warning);
                        }
                    }
                }
            }
            return items;
        }
        /// <summary>
        /// Lazily walks the tree breadth-first from rootFolderPath and yields matching files one
        /// folder at a time, so callers can stop early. A folder whose files cannot be listed
        /// because access is denied is skipped together with its whole subtree. Other exceptions,
        /// and any exception from GetDirectories, end the enumeration.
        /// </summary>
        public static IEnumerable<string> GetFileList(string fileSearchPattern, string rootFolderPath, CancellationToken cancellationToken)
        {
            Queue<string> pending = new Queue<string>();
            pending.Enqueue(rootFolderPath);
            string[] tmp;
            while (pending.Count > 0)
            {
                // Cancellation is checked here, once for each folder dequeued, and throws. The
                // inner checks only stop yielding or queuing, so cancelling while the last folder
                // is processed ends the sequence without an exception.
                cancellationToken.ThrowIfCancellationRequested();
                rootFolderPath = pending.Dequeue();
                try
                {
                    tmp = Directory.GetFiles(rootFolderPath, fileSearchPattern);
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                for (int i = 0; i < tmp.Length; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    yield return tmp[i];
                }
                tmp = Directory.GetDirectories(rootFolderPath);
                for (int i = 0; i < tmp.Length; i++)
                {
                    if(cancellationToken.IsCancellationRequested)
                        break;
                    pending.Enqueue(tmp[i]);
                }
            }
        }
        /// <summary>
        /// Counts services whose status is Running at the moment of the call. Services that are
        /// starting or paused are not counted.
        /// </summary>
        public static int GetRunningServicesCount()
        {
            return
                ServiceController.GetServices().Where(s => s.Status == ServiceControllerStatus.Running).Count();
        }
        /// <summary>
        /// dwTime and Environment.TickCount both count milliseconds since boot. Unsigned
        /// subtraction keeps the difference correct across the 32-bit wrap: a tick of 5000 against
        /// a last input at 3000 gives 2000 ms.
        /// </summary>
        public static uint GetIdleTimeInMilliseconds()
        {
            var lastInputInfo = new LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            GetLastInputInfo(ref lastInputInfo);
            return (uint)Environment.TickCount - lastInputInfo.dwTime;
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024, keeping up to two decimals. For 1536
        /// bytes, one pass sets 1.5 and i to 1, giving "1.5 KB". For 500, there is no pass and the
        /// result is "500 B".
        /// </summary>
        private static string FormatBytes(ulong bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB", "TB" };
            int i;
            double dblSByte = bytes;
            for (i = 0; i < Suffix.Length && bytes >= 1024; i++, bytes /= 1024)
                dblSByte = bytes / 1024.0;
            return String.Format("{0:0.##} {1}", dblSByte, Suffix[i]);
        }

        /// <summary>
        /// Returns "" when the key is missing, the value is missing, or the value is not a string.
        /// In the last case the cast throws and the catch handles it.
        /// </summary>
        private static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key) ?? "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Prefixes "Microsoft " unless ProductName already starts with it, and appends CSDVersion
        /// when that value is present. It returns "" when ProductName is unavailable, and
        /// GetOperatingSystem checks for that.
        /// </summary>
        private static string GetOSFriendlyName()
        {
            string result = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string spName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            if (result != "")
            {
                return (result.StartsWith("Microsoft") ? "" : "Microsoft ") + result + (spName != "" ? " " + spName : "");
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Copies 16 bytes from offset 52 into hexPid, but only the first 15 take part in decoding.
        /// They are treated as one number, with index 14 as the most significant byte.
        /// </summary>
        private static string DecodeProductKey(byte[] digitalProductId)
        {
            // Offset of 'fixed string' portion of the product key structure.
            // Right now, key starts on 52nd byte.
            const int keyStartIndex = 52;
            // keyEndIndex is inclusive in the copy loop, which is why 16 bytes are read.
            const int keyEndIndex = keyStartIndex + 15;
            char[] digits = new char[] {
            'B', 'C', 'D', 'F', 'G', 'H', 'J', 'K', 'M', 'P', 'Q', 'R',
            'T', 'V', 'W', 'X', 'Y', '2', '3', '4', '6', '7', '8', '9',
        };
            // The output is 29 characters. Positions 5, 11, 17 and 23 hold dashes, and the other
            // 25 hold symbols taken from digits.
            const int decodeLength = 29;
            const int decodeStringLength = 15;
            char[] decodedChars = new char[decodeLength];
            ArrayList hexPid = new ArrayList();
            for (int i = keyStartIndex; i <= keyEndIndex; i++)
            {
                hexPid.Add(digitalProductId[i]);
            }
            // Characters are filled from the end, so the first remainder, the least significant
            // base-24 digit, lands at position 28.
            for (int i = decodeLength - 1; i >= 0; i--)
            {
                // Every sixth char is a separator.
                if ((i + 1) % 6 == 0)
                {
                    decodedChars[i] = '-';
                }
                else
                {
                    // Do the actual decoding.
                    int digitMapIndex = 0;
                    // Long division of the 15-byte number by 24, from the high byte down. Each
                    // quotient byte is written back into hexPid, and the remainder is carried into
                    // the next lower byte. Only the remainder left after j reaches 0 chooses the
                    // character, and each non-dash position repeats this on the shrinking number.
                    for (int j = decodeStringLength - 1; j >= 0; j--)
                    {
                        int byteValue = (digitMapIndex << 8) | (byte)hexPid[j];
                        hexPid[j] = (byte)(byteValue / 24);
                        digitMapIndex = byteValue % 24;
                        decodedChars[i] = digits[digitMapIndex];
                    }
                }
            }
            return new string(decodedChars);
        }
    }
}
