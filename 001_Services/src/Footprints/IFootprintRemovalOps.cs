/*
 * Removal steps for footprints. Persistence items, browser extensions, hijacked browser settings
 * and network findings each take a RescueCenter, while the file and key helpers do not. ExportKey
 * writes a key to a file and reports whether it succeeded.
 */
using Services.BrowserExtensions; // BrowserExtension model type
using Services.Persistence; // PersistenceItem model type
using Services.Rescue; // RescueCenter, IRegistryAccess

namespace Services.Footprints
{
	public interface IFootprintRemovalOps
	{
		bool RemovePersistence(PersistenceItem item, RescueCenter rc);
		bool RemoveExtension(BrowserExtension extension, RescueCenter rc);
		bool RestoreHijack(string browser, string setting, string value, RescueCenter rc);
		bool FixNetwork(NetworkSettings.NetFinding finding, RescueCenter rc);
		void RemoveFile(string path, string threat);
		bool ExportKey(string root, string key, string file);
		void DeleteKey(string root, string key);
		IRegistryAccess Registry { get; }
	}
}
