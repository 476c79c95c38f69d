/*
 * Kinds of drive the drive shredder distinguishes, internal or removable.
 */
namespace Services.DriveShredder
{
	public enum ShredDriveKind
	{
		InternalDrive,
		InternalSsd,
		UsbStick,
		MemoryCard,
		ExternalDrive
	}
}
