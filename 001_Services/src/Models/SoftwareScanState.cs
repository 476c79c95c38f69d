/*
 * Whether a software item was found, not checked, or not available.
 */
namespace Services.Models
{
    public enum SoftwareScanState
    {
        Found,
        NotChecked,
        NotAvailable
    }
}
