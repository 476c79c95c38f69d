/*
 * Scan history storage tied to the settable ScanId: add an item, complete the current scan set,
 * update its object count, insert group and detail items, and clear old data, each returning an
 * int.
 */
using System;
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    /// <summary>
    /// Repository for managing the scan history items
    /// </summary>
    public interface IScanHistoryRepository
    {
        string ScanId { get; set; }

        int AddScanHistoryItem();

        int CurrentScanSetComplete();

        int UpdateCurrentScannedObjects(uint objectCount);

        int InsertScanHistoryGroupItem(string type, uint scannedObjects, TimeSpan scanTime, string settings);

        int InsertScanHistoryItems(List<ScanCleanHistoryItem> scanHistoryItems);

        int ClearOldData();


    }
}
