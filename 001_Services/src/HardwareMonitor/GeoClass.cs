/*
 * Windows GEOCLASS values, Nation 16 and Region 14, kept internal to this assembly.
 */
namespace Services.HardwareMonitor
{
	internal enum GeoClass
	{
		Nation = 0x10,
		Region = 0x0E
	}
}
