/*
 * Builds the usage statistics shown to the user: the last scan and tune-up times, the total scan
 * count, and one row per error type with its found, cleaned and ignored counts. The constructor
 * and Refresh follow the same order: read the times, zero the totals, empty the row collection,
 * then call RefreshCounters. RefreshCounters fills the rows from UsageStatisticsUtils and adds up
 * the totals. The public lowercase counter fields hold the running sums used during that pass.
 */
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace Services.Settings
{
    class StatisticsEngine : IStatisticsEngine
    {
        public int errorsToDate = 0;
        public int errorsCount = 0;
        public int clearedErrorsCount = 0;
        public int clearedErrorsToDate = 0;
        private readonly ILog _logger;
        private ObservableCollection<StatisticsModel> _statistics;
        public StatisticsEngine(ILog logger)
        {
            _logger = logger;
            UsageStatisticsUtils utils = new UsageStatisticsUtils(_logger);
            LastScanTime = utils.getLastScanTime();
            LastTuneupTime = utils.GetLastTuneupTime();
            ErrorsToDate = 0;
            ErrorsClearedToDate = 0;
            // The seeded rows are cleared right after they are built, so the visible rows come
            // only from RefreshCounters.
            _statistics = new ObservableCollection<StatisticsModel>
            {
                        new StatisticsModel("COM/ActiveX Entries", 1,2,3,"Registry Issues"),
                        new StatisticsModel("Uninstall Entries", 10,20,30,"Registry Issues"),
                        new StatisticsModel("Font entries", 10,10,10,"Registry Issues"),
                        new StatisticsModel("Shared DLLs", 10,10,10,"Registry Issues"),
                        new StatisticsModel("Application paths", 0,20,0,"Registry Issues"),
                        new StatisticsModel("Help File Information", 20,0,0,"Registry Issues"),
                        new StatisticsModel("Windows Startup Items", 20,0,0,"Registry Issues"),
                        new StatisticsModel("File Path References", 10,0,0,"Registry Issues"),
                        new StatisticsModel("File Associations", 0,20,0,"Registry Issues"),
                        new StatisticsModel("Sound & App Events", 0,30,0,"Registry Issues"),
                        new StatisticsModel("Invalid Keys", 0,40,0,"Registry Issues"),
                        new StatisticsModel("Type Libraries", 0,50,0,"Registry Issues"),
                        new StatisticsModel("Program Shortcuts", 0,60,0,"Registry Issues"),
                        new StatisticsModel("Missing Dependencies", 0,80,0,"Registry Issues"),
            };
            _statistics.Clear();
            RefreshCounters();
        }
        public DateTime? LastScanTime { get; private set; }
        public DateTime? LastTuneupTime { get; private set; }
        public int ErrorsToDate { get; private set; }
        public int ErrorsClearedToDate { get; private set; }
        public int TotalScans { get; private set; }
        public ObservableCollection<StatisticsModel> Statistics
        {
            get { return _statistics; }
        }

        /// <summary>
        /// This assigns a new collection to _statistics, so Statistics returns a different instance
        /// after each Refresh. Code that kept the earlier reference keeps the old rows.
        /// </summary>
        public Task Refresh()
        {
            UsageStatisticsUtils utils = new UsageStatisticsUtils(_logger);
            LastScanTime = utils.getLastScanTime();
            LastTuneupTime = utils.GetLastTuneupTime();
            ErrorsToDate = 0;
            ErrorsClearedToDate = 0;
            _statistics = new ObservableCollection<StatisticsModel>(_statistics.Select(s => new StatisticsModel(s.Description, 0, 0, 0, "sss")));
            _statistics.Clear();
            RefreshCounters();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Rows are appended without clearing first. Before calling this, the caller must empty
        /// _statistics or every row appears twice. The constructor and Refresh both do this.
        /// </summary>
        public void RefreshCounters()
        {
            // On any exception the error is logged and the method returns. ErrorsToDate and
            // ErrorsClearedToDate keep their earlier values, and the rows stay partly filled.
            try
            {
                errorsToDate = 0;
                clearedErrorsToDate = 0;
                FriedlyNameErrorMappingTable table = new FriedlyNameErrorMappingTable();
                UsageStatisticsUtils utils = new UsageStatisticsUtils(_logger);
                TotalScans = utils.GetScansCount();

                foreach (ErrorTypes e in UsageStatisticsUtils.errorTypes)
                {
                    errorsCount = 0;
                    clearedErrorsCount = 0;

                    errorsCount = utils.getErrorItemCounter(e.ToString());
                    // For Chrome tracking cookies, the generic counter is replaced by the
                    // dedicated tracking-cookie count.
                    if (e == ErrorTypes.ChromeDBTrackingCookies)
                    {
                        errorsCount = utils.GetTrackingCookiesErrors();
                    }

                    clearedErrorsCount = utils.getCleanedItemCounter(e.ToString());
                    if (e == ErrorTypes.ChromeDBTrackingCookies)
                    {
                        clearedErrorsCount = utils.GetTrackingCookiesErrorsCleaned();
                    }

                    // Position 3 is the default for any parent group not matched below. Windows
                    // becomes "Junk Files" at 0, Chrome becomes "Tracking Cookies" at 1, and
                    // Registry keeps its name at 2.
                    int position = 3;
                    string parentName = ErrorModel.PopulateRootErrorTypeNames()[e];
                    if(parentName == "Windows")
                    {
                        parentName = "Junk Files";
                        position = 0;
                    }
                    else if (parentName == "Chrome")
                    {
                        parentName = "Tracking Cookies";
                        position = 1;
                    }
                    else if (parentName == "Registry")
                    {
                        position = 2;
                    }

                    _statistics.Add(
                        new StatisticsModel(
                            table.getErrorFriendlyName(e) == "Chrome Tracking Cookies" ? "Tracking Cookies" : table.getErrorFriendlyName(e),
                            errorsCount,
                            clearedErrorsCount,
                            utils.getIgnoredItemCounter(e.ToString()),
                            parentName,
                            position
                        )
                    );
                    // These totals sum the found and cleaned counts over every error type. For
                    // example, two types with 5 and 3 errors give ErrorsToDate 8.
                    errorsToDate += errorsCount;
                    clearedErrorsToDate += clearedErrorsCount;
                }

                // The public totals are set only once the loop has finished, so a failure partway
                // through never exposes a partial sum.
                ErrorsToDate = errorsToDate;
                ErrorsClearedToDate = clearedErrorsToDate;
            }
            catch (Exception ex)
            {
                _logger?.Error("[RefreshCounters] exception=" + ex.Message);
            }
        }

        /// <summary>
        /// This writes the count through UsageStatisticsUtils only. TotalScans stays unchanged
        /// until RefreshCounters runs again.
        /// </summary>
        public void IncrementScansCount()
        {
            var utils = new UsageStatisticsUtils(_logger);
            utils.IncrementScansCount();
        }
    }
}
