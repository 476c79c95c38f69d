/*
 * Kind of item recorded in scan and clean history: file, registry or tracking cookie.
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
