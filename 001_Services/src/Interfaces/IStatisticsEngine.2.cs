/*
 * Declares scan statistics. The last scan and tuneup times are nullable, so they may be absent.
 * Totals are read-only, and IncrementScansCount and an asynchronous Refresh change them.
 */
using Services.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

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
