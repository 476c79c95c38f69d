/*
 * Declares the clean history store: a settable ScanId, single and bulk inserts that return
 * integers, a history read and a purge of old data.
 */
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    public interface ICleanHistroyRepository
    {
        string ScanId { get; set; }

        int InsertCleanItems(List<ScanCleanHistoryItem> cleanItems);

        int InsertCleanItem(ScanCleanHistoryItem cleanItem);

        List<ScanCleanHistoryItem> GetCleanHistory();

        int ClearOldData();
    }
}
