/*
 * Each member corresponds to the orc result code named beside it; here the values start at
 * Succeeded = 0.
 */
namespace Services.DriversUpdater
{
	public enum DriverInstallOutcome
	{
		Succeeded, // orcSucceeded
		SucceededWithErrors, // orcSucceededWithErrors
		Failed, // orcFailed
		Aborted, // orcAborted
		NotStarted // orcNotStarted
	}
}
