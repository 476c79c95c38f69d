/*
 * Scan statistics: read-only totals, nullable times of the last scan and tune-up, a bindable
 * statistics collection, a scan counter increment and an asynchronous Refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IStatisticsEngine
    {
        DateTime? LastScanTime { get; }
        DateTime? LastTuneupTime { get; }
        int ErrorsToDate { get; }
        int ErrorsClearedToDate { get; }
        int TotalScans { get; }

        void IncrementScansCount();

        ObservableCollection<StatisticsModel> Statistics { get; }

        Task Refresh();
    }
}
