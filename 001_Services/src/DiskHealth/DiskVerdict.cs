/*
 * Overall health ruling for a drive, running from Good to Bad.
 */
namespace Services.DiskHealth
{
	public enum DiskVerdict
	{
		Good,
		Caution,
		Bad,

		/// <summary>The drive will not give SMART data.</summary>
		NotAvailable
	}
}
