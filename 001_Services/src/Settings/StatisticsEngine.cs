/*
 * Collects issue statistics for display: last scan and tune-up times, the total scan count, and
 * one StatisticsModel row per error type listed in UsageStatisticsUtils.errorTypes, with found,
 * cleaned and ignored counts. It also sums found and cleaned counts over all types. Each read goes
 * through a new UsageStatisticsUtils built with the shared logger, so the engine holds no counts
 * between refreshes. The constructor and Refresh both reload the times, zero the totals and
 * rebuild the rows through RefreshCounters, which only appends rows.
 */
using Services.Definitions;
using Services.Interfaces;
using Services.Localization;
using Services.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Services.Settings
{
    /// <summary>
    /// Class holding statistics metrics
    /// </summary>
    class StatisticsEngine : IStatisticsEngine
    {
        /// <summary>
        /// Running totals used inside RefreshCounters; they reach ErrorsToDate and
        /// ErrorsClearedToDate only after every type has been processed.
        /// </summary>
        public int errorsToDate;
        /// <summary>
        /// Per-type values, reset and refilled for each error type; after a refresh they hold the
        /// last type's counts.
        /// </summary>
        public int errorsCount;
        public int clearedErrorsCount;
        public int clearedErrorsToDate;
        private readonly ILog _logger;
        public StatisticsEngine(ILog logger)
        {
            _logger = logger;
            UsageStatisticsUtils usageStatsUtils = new UsageStatisticsUtils(_logger);
            LastScanTime = usageStatsUtils.getLastScanTime();
            LastTuneupTime = usageStatsUtils.GetLastTuneupTime();
            ErrorsToDate = 0;
            ErrorsClearedToDate = 0;

            _statistics = new ObservableCollection<StatisticsModel>
                        {
                                  new StatisticsModel("COM/ActiveX Entries", 1,2,3,"Registry Issues",-1),
                                   new StatisticsModel("Uninstall Entries", 10,20,30,"Registry Issues",-1),
                                  new StatisticsModel("Font entries", 10,10,10,"Registry Issues",-1),
                                  new StatisticsModel("Shared DLLs", 10,10,10,"Registry Issues",-1),
                                  new StatisticsModel("Application paths", 0,20,0,"Registry Issues",-1),
                                  new StatisticsModel("Help File Information", 20,0,0,"Registry Issues",-1),
                                  new StatisticsModel("Windows Startup Items", 20,0,0,"Registry Issues",-1),
                                  new StatisticsModel("File Path References", 10,0,0,"Registry Issues",-1),
                                  new StatisticsModel("File Associations", 0,20,0,"Registry Issues",-1),
                                  new StatisticsModel("Sound & App Events", 0,30,0,"Registry Issues",-1),
                                  new StatisticsModel("Invalid Keys", 0,40,0,"Registry Issues",-1),
                                  new StatisticsModel("Type Libraries", 0,50,0,"Registry Issues",-1),
                                  new StatisticsModel("Program Shortcuts", 0,60,0,"Registry Issues",-1),
                                  new StatisticsModel("Missing Dependencies", 0,80,0,"Registry Issues",-1)


                              };
            _statistics.Clear();
            // RefreshCounters adds rows without removing any, so the collection must be empty
            // before it runs.
            RefreshCounters();
        }

        public DateTime? LastScanTime { get; private set; }
        public DateTime? LastTuneupTime { get; private set; }
        public int ErrorsToDate { get; private set; }
        public int ErrorsClearedToDate { get; private set; }
        public int TotalScans { get; private set; }
        private ObservableCollection<StatisticsModel> _statistics;
        public ObservableCollection<StatisticsModel> Statistics
        {
            get
            {
                return _statistics;
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. It assigns a new collection to the
        /// backing field, so anyone holding the earlier Statistics reference keeps the old
        /// collection.
        /// </summary>
        public Task Refresh()
        {
            UsageStatisticsUtils usageStatsUtils = new UsageStatisticsUtils(_logger);
            LastScanTime = usageStatsUtils.getLastScanTime();
            LastTuneupTime = usageStatsUtils.GetLastTuneupTime();
            ErrorsToDate = 0;
            ErrorsClearedToDate = 0;
            _statistics = new ObservableCollection<StatisticsModel>(_statistics.Select(s => new StatisticsModel(s.Description, 0, 0, 0, "sss",-1)));
            _statistics.Clear();
            RefreshCounters();
            return Task.CompletedTask;
        }
        public void RefreshCounters()
        {
            // If any read throws, the loop stops at that type: rows already added stay, while
            // ErrorsToDate and ErrorsClearedToDate keep their earlier values. Any TotalScans value
            // already read also stays.
            try
            {
                // Reset so that repeated calls do not add onto the previous totals.
                errorsToDate = 0;
                clearedErrorsToDate = 0;
                FriedlyNameErrorMappingTable mappingTable = new FriedlyNameErrorMappingTable();
                UsageStatisticsUtils _usageStatistics = new UsageStatisticsUtils(_logger);
                TotalScans = _usageStatistics.GetScansCount();
                foreach (ErrorTypes t in UsageStatisticsUtils.errorTypes)
                {
                    errorsCount = 0;
                    clearedErrorsCount = 0;
                    errorsCount = _usageStatistics.getErrorItemCounter(t.ToString());
                    // For ChromeDBTrackingCookies, the generic counters are read and then replaced
                    // by the dedicated tracking-cookie counts, both for found here and for cleaned
                    // below.
                    if (t == ErrorTypes.ChromeDBTrackingCookies)
                    {
                        errorsCount = _usageStatistics.GetTrackingCookiesErrors();
                    }
                    clearedErrorsCount = _usageStatistics.getCleanedItemCounter(t.ToString());
                    if (t == ErrorTypes.ChromeDBTrackingCookies)
                    {
                        clearedErrorsCount = _usageStatistics.GetTrackingCookiesErrorsCleaned();
                    }
                    // Starts as Apps.All. "Windows" becomes "Junk Files" with Apps.JunkFiles,
                    // "Chrome" becomes "Tracking Cookies" with Apps.TrackingCookies, "Registry"
                    // keeps its name and gets Apps.Registry, and any other category keeps its name
                    // and Apps.All.
                    int appid = (int)Apps.All;
                    var errorNames = ErrorModel.PopulateRootErrorTypeNames();
                    string category = errorNames[t];
                    if (category == "Windows")
                    {
                        category = "Junk Files";
                        appid = (int)Apps.JunkFiles;
                    }
                    else if (category == "Chrome")
                    {
                        category = "Tracking Cookies";
                        appid = (int)Apps.TrackingCookies;
                    }
                    else if (category == "Registry")
                    {
                        appid = (int)Apps.Registry;
                    }

                    string friendlyName = mappingTable.getErrorFriendlyName(t);
                    // Renamed so the row label matches the "Tracking Cookies" category set above.
                    friendlyName = friendlyName == "Chrome Tracking Cookies" ? "Tracking Cookies" : friendlyName;
                    _statistics.Add(new StatisticsModel(friendlyName, errorsCount, clearedErrorsCount, _usageStatistics.getIgnoredItemCounter(t.ToString()), category, appid));

                    // Only found and cleaned counts are summed; ignored counts appear in the rows
                    // but in no total.
                    errorsToDate += errorsCount;
                    clearedErrorsToDate += clearedErrorsCount;
                }

                //Update public properties
                ErrorsToDate = errorsToDate;
                ErrorsClearedToDate = clearedErrorsToDate;
            }
            catch (Exception ex)
            {
                _logger?.Error("[RefreshCounters] exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Updates only the stored count; TotalScans shows the new value after the next
        /// RefreshCounters.
        /// </summary>
        public void IncrementScansCount()
        {
            UsageStatisticsUtils _usageStatistics = new UsageStatisticsUtils(_logger);
            _usageStatistics.IncrementScansCount();
        }
    }
}
