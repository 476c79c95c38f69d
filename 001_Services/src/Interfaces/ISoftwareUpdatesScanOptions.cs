/*
 * A single switch for the software updates check.
 */
namespace Services.Interfaces
{
	public interface ISoftwareUpdatesScanOptions
	{
		bool IsSoftwareUpdatesScanEnabled { get; set; }
	}
}
