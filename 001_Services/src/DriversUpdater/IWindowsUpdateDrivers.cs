/*
 * Three-step driver update flow. Search returns the candidate drivers, Download takes a chosen
 * list and maps each driver to its error, where a null value means that driver downloaded, and
 * Install returns a per-driver outcome and sets rebootRequired.
 */
using System.Collections.Generic;

namespace Services.DriversUpdater
{
	public interface IWindowsUpdateDrivers
	{
		/// <summary>
		/// Searches online for missing or out-of-date drivers and returns the
		/// list of candidate updates that apply to this machine.
		/// </summary>
		List<OptionalDriver> Search();

		/// <summary>
		/// Downloads the drivers.
		/// </summary>
		/// <returns>
		/// A map of every requested driver to the error that stopped its download, or
		/// <c>null</c> when it downloaded cleanly.
		/// </returns>
		Dictionary<OptionalDriver, string> Download(IList<OptionalDriver> drivers);

		/// <summary>Installs the given drivers and reports whether a reboot is still required.</summary>
		Dictionary<OptionalDriver, DriverInstallOutcome> Install(IList<OptionalDriver> drivers, out bool rebootRequired);
	}
}
