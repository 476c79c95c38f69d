/*
 * Holds the names of the commands sent to the elevated helper, where each constant's value is
 * spelled exactly like its identifier so the sender and the handler match on the same text.
 */
namespace Services.Admin
{
	/// <summary>
	/// Because these are const, each string is copied into every assembly that uses it when that
	/// assembly is compiled. A changed value only takes effect in code that is rebuilt, so the
	/// sending side and the handling side of a command must be rebuilt together.
	/// </summary>
	public static class AdminCommands
	{
		public const string Ping = "Ping";
		public const string RegisterTask = "RegisterTask";
		public const string DeleteTask = "DeleteTask";
		public const string EnsureTasks = "EnsureTasks";
		public const string SetHklmValue = "SetHklmValue";
		public const string SetServiceState = "SetServiceState";
		public const string FixAcl = "FixAcl";
		public const string MigrateLegacyMachineKey = "MigrateLegacyMachineKey";
		public const string SetLicenseState = "SetLicenseState";
		public const string RecheckLicense = "RecheckLicense";
		public const string WatchCheckout = "WatchCheckout";

		public const string MeasureJunk = "MeasureJunk";
		public const string CleanJunk = "CleanJunk";
		public const string FixRegistry = "FixRegistry";
		public const string RemoveSpyware = "RemoveSpyware";
		public const string SetStartupApproved = "SetStartupApproved";

		public const string SetTaskEnabled = "SetTaskEnabled";
		public const string SetLicenseValue = "SetLicenseValue";
		public const string ModeService = "ModeService";
		public const string WriteDataFile = "WriteDataFile";
		public const string SetContextMenu = "SetContextMenu";

		public const string UpdateDefinitions = "UpdateDefinitions";
		public const string ModeHoldValue = "ModeHoldValue";
		public const string UninstallLeftovers = "UninstallLeftovers";
		public const string ReadDiskHealth = "ReadDiskHealth";
		public const string ProFeature = "ProFeature";

		public const string SecurityFix = "SecurityFix";
		public const string RemovePersistence = "RemovePersistence";
		public const string InstallRuntime = "InstallRuntime";
		public const string InstallOptionalDrivers = "InstallOptionalDrivers";
	}
}
