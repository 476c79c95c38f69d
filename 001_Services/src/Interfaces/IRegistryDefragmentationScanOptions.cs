/*
 * A single switch for the registry defragmentation check.
 */
namespace Services.Interfaces
{
	public interface IRegistryDefragmentationScanOptions
	{
		bool IsRegistryDefragmentationScanEnabled { get; set; }
	}
}
