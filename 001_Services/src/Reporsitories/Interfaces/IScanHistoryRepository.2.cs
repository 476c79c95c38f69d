/*
 * Declares scan history. It has a settable ScanId, and it can add an item, insert group and
 * per-item records, update the scanned object count, mark the current set complete, and purge old
 * data. Each write returns an integer.
 */
using System;
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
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
