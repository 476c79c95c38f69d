/*
 * Clean history storage: insert one item or a batch and read the history back, with the inserts
 * and ClearOldData returning ints and ScanId read-write.
 */
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    /// <summary>
    /// Repository for managing the clean history items
    /// </summary>
    public interface ICleanHistroyRepository
    {
        int InsertCleanItems(List<ScanCleanHistoryItem> cleanItems);

        int InsertCleanItem(ScanCleanHistoryItem cleanItem);

        List<ScanCleanHistoryItem> GetCleanHistory();

        int ClearOldData();

        string ScanId { get; set; }
    }
}
