using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Services.DriveShredder
{
    public class ShredDrive
    {
        public string Root;        // "D:\"
        public string Letter;      // "D:"
        public string Label;
        public string Model;
        public long TotalBytes;
        public long FreeBytes;
        public string FileSystem;
        public ShredDriveKind Kind;
        public bool IsFlash;
        public bool IsSsd;
        public string EntireBlocked; // "windows" | "app" | null
    }

    /// <summary>
    /// Enumerates target drives through WMI (the best Windows has for "is this USB, SD, HDD or
    /// SSD") and reports which system drive carries the Windows install and which one carries HELIOS,
    /// so the wipe can refuse those whole drives outright.
    /// </summary>
    public static class ShredDrives
    {
        public const string BlockedWindows = "windows";
        public const string BlockedApp = "app";

        public static List<ShredDrive> List()
        {
            var result = new List<ShredDrive>();
            string windowsRoot = SafeRoot(Environment.SystemDirectory);
            string appRoot = SafeRoot(AppDomain.CurrentDomain.BaseDirectory);

            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    if (!d.IsReady) continue;

                    string root = d.RootDirectory.FullName;
                    string letter = root.Substring(0, 2);
                    Hw hw = Hardware(letter);
                    var kind = Classify(d.DriveType, hw.BusType, hw.MediaType, hw.InterfaceType, hw.Model, hw.PnpId, hw.SeekPenalty);

                    result.Add(new ShredDrive
                    {
                        Root = root,
                        Letter = letter,
                        Label = d.VolumeLabel ?? "",
                        Model = hw.Model ?? "",
                        TotalBytes = d.TotalSize,
                        FreeBytes = d.AvailableFreeSpace,
                        FileSystem = d.DriveFormat,
                        Kind = kind,
                        IsFlash = IsFlash(kind, hw.MediaType) || (kind == ShredDriveKind.ExternalDrive && IsSsdDisk(hw.MediaType, hw.BusType, hw.SeekPenalty, hw.Model)),
                        IsSsd = kind == ShredDriveKind.InternalSsd || (kind == ShredDriveKind.ExternalDrive && IsSsdDisk(hw.MediaType, hw.BusType, hw.SeekPenalty, hw.Model)),
                        EntireBlocked = EntireBlockedReason(root, windowsRoot, appRoot)
                    });
                }
                catch (Exception) { /* skip unreadable drive */ }
            }
            return result;
        }

        static string SafeRoot(string path) { try { return Path.GetPathRoot(path); } catch (Exception) { return null; } }

        /// <summary>
        /// Classify a drive from Windows' own answers: an SD / MMC bus or card-reader model and device
        /// names mean a memory card, then a removable drive type means a USB stick, then a USB bus,
        /// interface or device id means an external drive; everything else is an internal SSD or HDD.
        /// </summary>
        public static ShredDriveKind Classify(DriveType driveType, int? busType, int? mediaType, string interfaceType, string model, string pnpId, bool? seekPenalty = null)
        {
            string looksLike = (model ?? "").ToUpperInvariant();
            string pnp = (pnpId ?? "").ToUpperInvariant();

            if (busType == 12 || busType == 13 || looksLike.Contains(" SD ") || looksLike.EndsWith(" SD") || looksLike.Contains("SD CARD") ||
                looksLike.Contains("SDXC") || looksLike.Contains("SDHC") || looksLike.Contains("MICROSD") || looksLike.Contains("MMC") ||
                looksLike.Contains("CARD READER") || looksLike.Contains("CARDREADER") ||
                pnp.Contains("SD_CARD") || pnp.Contains("\\SD\\") || pnp.StartsWith("SD\\"))
                return ShredDriveKind.MemoryCard;

            if (driveType == DriveType.Removable) return ShredDriveKind.UsbStick;
            if (busType == 7 || string.Equals(interfaceType, "USB", StringComparison.OrdinalIgnoreCase) || pnp.StartsWith("USBSTOR") || pnp.StartsWith("USB\\")) return ShredDriveKind.ExternalDrive;

            return IsSsdDisk(mediaType, busType, seekPenalty, model) ? ShredDriveKind.InternalSsd : ShredDriveKind.InternalDrive;
        }

        /// <summary>
        /// SSD vs HDD for a fixed disk: storage-stack MediaType wins (4 SSD, 3 HDD), then BusType
        /// NVMe, then the device's own answer (no seek penalty = SSD), then model-name heuristics.
        /// </summary>
        public static bool IsSsdDisk(int? mediaType, int? busType, bool? seekPenalty, string model)
        {
            if (mediaType == 4 || busType == 17) return true;
            if (mediaType == 3) return false;
            if (seekPenalty.HasValue) return !seekPenalty.Value;
            string m = (model ?? "").ToUpperInvariant();
            return m.Contains("SSD") || m.Contains("NVME") || m.Contains("SOLID STATE");
        }

        /// <summary>Flash storage: USB sticks, memory cards, internal SSDs and external SSDs.</summary>
        public static bool IsFlash(ShredDriveKind kind, int? mediaType)
            => kind == ShredDriveKind.UsbStick || kind == ShredDriveKind.MemoryCard || kind == ShredDriveKind.InternalSsd || (kind == ShredDriveKind.ExternalDrive && mediaType == 4);

        public static string EntireBlockedReason(string root, string windowsRoot, string appRoot)
        {
            if (string.IsNullOrEmpty(root)) return BlockedWindows;
            if (!string.IsNullOrEmpty(windowsRoot) && string.Equals(root.TrimEnd('\\'), windowsRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return BlockedWindows;
            if (!string.IsNullOrEmpty(appRoot) && string.Equals(root.TrimEnd('\\'), appRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return BlockedApp;
            return null;
        }

        /// <summary>First entries of a drive root, directories first — shown in the review so the user
        /// sees the drive's own contents, not just its label.</summary>
        public static List<string> FirstEntries(string root, int n, out int total)
        {
            var list = new List<string>();
            total = 0;
            try
            {
                foreach (string item in Directory.EnumerateFileSystemEntries(root))
                {
                    string name = Path.GetFileName(item);
                    if (string.Equals(name, "System Volume Information", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)) continue;
                    total++;
                    if (list.Count < n) list.Add(Directory.Exists(item) ? name + "\\" : name);
                    if (total >= 1000) break; // enough to describe "N items"
                }
            }
            catch (Exception) { /* unreadable root */ }
            return list;
        }

        /// <summary>Still plugged in? A removable drive can disappear between review and wipe.</summary>
        public static bool Present(string root)
        {
            try { return !string.IsNullOrEmpty(root) && Directory.Exists(root) && new DriveInfo(root).IsReady; }
            catch (Exception) { return false; }
        }

        class Hw { public int? BusType; public int? MediaType; public bool? SeekPenalty; public string InterfaceType; public string Model; public string PnpId; }

        /// <summary>
        /// Real hardware facts for the drive letter (partition -> disk -> storage stack): what bus it
        /// hangs off, what kind of media it is, and whether the device seeks.
        /// </summary>
        static Hw Hardware(string letter)
        {
            var hw = new Hw();
            try
            {
                using (var s = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + letter + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                foreach (ManagementObject part in s.Get())
                {
                    using (var s2 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + part["DeviceID"]?.ToString() + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                    foreach (ManagementObject disk in s2.Get())
                    {
                        hw.InterfaceType = disk["InterfaceType"] as string;
                        hw.Model = disk["Model"] as string;
                        hw.PnpId = disk["PNPDeviceID"] as string;
                        var index = disk["Index"];
                        try
                        {
                            using (var s3 = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"), new ObjectQuery("SELECT BusType, MediaType FROM MSFT_PhysicalDisk WHERE DeviceId='" + index + "'")))
                            foreach (ManagementObject ph in s3.Get())
                            {
                                hw.BusType = Convert.ToInt32(ph["BusType"]); // 7 USB · 11 SATA · 17 NVMe · 12 SD · 13 MMC
                                hw.MediaType = Convert.ToInt32(ph["MediaType"]); // 4 SSD · 3 HDD
                            }
                        }
                        catch (Exception) { /* storage stack unavailable */ }
                        try { if (index != null) hw.SeekPenalty = IncursSeekPenalty(Convert.ToInt32(index)); }
                        catch (Exception) { }
                        return hw;
                    }
                }
            }
            catch (Exception) { /* no WMI — Classify falls back to drive/name heuristics */ }
            return hw;
        }

        /// <summary>
        /// Whether the device seeks, straight from the storage stack
        /// (IOCTL_STORAGE_QUERY_PROPERTY, DeviceSeekPenaltyProperty). Queried on the PhysicalDrive
        /// itself. No seek penalty = SSD.
        /// </summary>
        static bool? IncursSeekPenalty(int diskIndex)
        {
            const uint FILE_SHARE_RW = 3, OPEN_EXISTING = 3, IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;
            using (SafeFileHandle h = CreateFile(@"\\.\PhysicalDrive" + diskIndex, 0, FILE_SHARE_RW, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return null;
                var query = new StoragePropertyQuery { PropertyId = 7, QueryType = 0 }; // DeviceSeekPenaltyProperty
                DeviceSeekPenaltyDescriptor desc;
                uint returned;
                if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf(query), out desc, Marshal.SizeOf(typeof(DeviceSeekPenaltyDescriptor)), out returned, IntPtr.Zero) || returned < 9)
                    return null;
                return desc.IncursSeekPenalty;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref StoragePropertyQuery input, int inputSize, out DeviceSeekPenaltyDescriptor output, int outputSize, out uint returned, IntPtr overlapped);

        [StructLayout(LayoutKind.Sequential)]
        struct StoragePropertyQuery { public uint PropertyId; public uint QueryType; public byte AdditionalParameters; }

        [StructLayout(LayoutKind.Sequential)]
        struct DeviceSeekPenaltyDescriptor { public uint Version; public uint Size; [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty; }
    }
}
