/*
 * The scanner settings that IScanningService exposes and that the file and registry scanners are
 * given. ScannerSettings implements it.
 */
namespace Services.Interfaces
{
	public interface IScannerSettings
	{
		IRegistryScanOptions RegistryErrors { get; set; }
		IWindowsExplorerScanOptions WindowsExplorer { get; set; }
		IProgressStatus progressStatus { get; set; }
	}
}
