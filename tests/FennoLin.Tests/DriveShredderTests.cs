using System.IO;
using Services.DriveShredder;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The drive shredder's rules. ShredDrives.List reads drive letters, WMI and the storage stack,
    /// which only Windows has: here it lists nothing, so its classification and its refusal of
    /// the Windows and program drives are tested on the facts Windows would report.
    /// </summary>
    [Collection("registry")]
    public class DriveShredderTests
    {
        [Theory]
        [InlineData(DriveType.Fixed, 12, null, "SCSI", "Generic Disk", "", null, ShredDriveKind.MemoryCard)]
        [InlineData(DriveType.Removable, 7, null, "USB", "Generic SDXC Card Reader", "USBSTOR\\DISK", null, ShredDriveKind.MemoryCard)]
        [InlineData(DriveType.Removable, 7, null, "USB", "SanDisk Cruzer", "USBSTOR\\DISK", null, ShredDriveKind.UsbStick)]
        [InlineData(DriveType.Fixed, 7, 4, "USB", "Samsung T7", "USBSTOR\\DISK", null, ShredDriveKind.ExternalDrive)]
        [InlineData(DriveType.Fixed, 17, null, "SCSI", "WD Black SN850", "", null, ShredDriveKind.InternalSsd)]
        [InlineData(DriveType.Fixed, 11, 3, "IDE", "ST2000DM008 SSD cache", "", false, ShredDriveKind.InternalDrive)]
        [InlineData(DriveType.Fixed, 11, null, "IDE", "ST2000DM008", "", false, ShredDriveKind.InternalSsd)]
        [InlineData(DriveType.Fixed, null, null, null, "Crucial MX500 SSD", null, null, ShredDriveKind.InternalSsd)]
        [InlineData(DriveType.Fixed, null, null, null, "ST2000DM008", null, null, ShredDriveKind.InternalDrive)]
        public void DrivesAreClassifiedFromWhatWindowsReports(DriveType type, int? bus, int? media, string iface, string model, string pnp, bool? seekPenalty, ShredDriveKind kind)
        {
            Assert.Equal(kind, ShredDrives.Classify(type, bus, media, iface, model, pnp, seekPenalty));
        }

        [Theory]
        [InlineData(@"C:\", @"C:\", @"D:\", ShredDrives.BlockedWindows)]
        [InlineData(@"d:\", @"C:\", @"D:\", ShredDrives.BlockedApp)]
        [InlineData(@"E:\", @"C:\", @"D:\", null)]
        [InlineData(null, @"C:\", @"D:\", ShredDrives.BlockedWindows)]
        public void TheWindowsAndProgramDrivesAreRefusedWhole(string root, string windowsRoot, string appRoot, string reason)
        {
            Assert.Equal(reason, ShredDrives.EntireBlockedReason(root, windowsRoot, appRoot));
        }
    }
}
