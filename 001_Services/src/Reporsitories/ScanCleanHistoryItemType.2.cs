/*
 * Tags history items as file, registry or tracking cookie entries.
 */
namespace Services.Reporsitories
{
    public enum ScanCleanHistoryItemType
    {
        File,
        Registry,
        TrackingCookies
    }
}
