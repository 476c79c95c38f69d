/*
 * Holds the application's user preferences as plain properties, loaded once from the current
 * user's registry settings key when the object is built and written back by three save methods.
 * The constructor first makes sure the settings key exists under both hives and, when the helper
 * check allows, moves a legacy key into it. It then reads every value, substituting a default for
 * anything absent and writing a few missing values back. Flags are stored as the strings "1" and
 * "0", numbers and tick counts are stored as text, and reads compare ToString() output, so string
 * and DWORD data load the same way. Save, SaveFreeVersionSettings and SaveSchedulerSettings each
 * write a different, overlapping subset of the properties, and property changes reach the registry
 * only through them.
 */
#region Usings
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Services.Utils;
using System.IO;
using Services.Definitions;
using Services.Interfaces;
using DaysOfTheWeek = Microsoft.Win32.TaskScheduler.DaysOfTheWeek;
#endregion

namespace Services.Settings
{
    
    /// <summary>
    /// Implements IApplicationSettings over the registry. The constructor and each save method open
    /// the main settings key afresh and dispose it before returning, so no handle is kept between
    /// calls.
    /// </summary>
    internal class ApplicationSettings : IApplicationSettings
    {
        /// <summary>
        /// Kept so the save methods can pass it to the registry helper they create; the constructor
        /// uses its own parameter directly.
        /// </summary>
        readonly ILog _logger;
        
        /// <summary>
        /// A relative name, so File.Exists and ReadAllLines resolve it against the process's
        /// current working directory.
        /// </summary>
        const string _ignoredItemsFilename = "DefaultIgnored.txt";
        
        public ApplicationSettings(ILog logger)
        {
            _logger = logger;
            // The three lists start empty so callers can use them even when the registry key or
            // its IgnoreKeys subkey is absent. Of the three, this class fills only IgnoredKeys.
            IgnoredRegistryKeys = new List<string>();
            IgnoredRegistryValues = new List<string>();
            IgnoredKeys = new List<string>();
            IgnoredKeys.Clear();

            // Both root keys are created up front where access allows, so later OpenSubKey calls
            // for this path find a key even on first run. The migration's CopyTo depends on the
            // destination already existing.
            if (!SubKeyExists(Microsoft.Win32.Registry.CurrentUser, "Software\\SpyZooka"))
            {
                // The returned handle is disposed at once because only the key's existence matters
                // here. Unlike the LocalMachine attempt below, this call has no try, so a failure
                // here ends construction with an exception.
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\SpyZooka")?.Dispose();
            }

            // Writing under LocalMachine normally needs elevation. Without it, CreateSubKey throws
            // and the empty catch lets construction continue with only the current-user key.
            try
            {
                if (!SubKeyExists(Microsoft.Win32.Registry.LocalMachine, "Software\\SpyZooka"))
                {
                    Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\SpyZooka")?.Dispose();
                }
            }
            catch (Exception) { }

            // The legacy migration runs only when this helper call returns true. Otherwise any
            // legacy key stays where it is and loading goes straight to the current-user values.
            if (RegistryUtils.GetRegistrySettingValue("ShowUpgradeNotification", true, false))
            {
                //For current user hkcu
                if (SubKeyExists(Microsoft.Win32.Registry.CurrentUser, "Software\\Belvarex"))
                {
                    
                    // Both handles are disposed by the using blocks before DeleteSubKeyTree runs,
                    // so the legacy tree is not held open while it is removed.
                    using (var legacyKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Belvarex"))
                    using (var newKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SpyZooka", true))
                    {
                        legacyKey.CopyTo(newKey);
                    }
                    // Deletion follows the copy. If CopyTo throws, the legacy key survives and the
                    // exception leaves the constructor, because this branch has no catch.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Belvarex");

                    //remove shredder and uninstaller context menu
                    RegistryUtils.RemoveShredderContextMenu(true);
                    RegistryUtils.RemoveUninstallContextMenu(true);
                    RegistryUtils.RemoveSpywareContextMenu(true);

                    // Set popup notifications again.
                    RegistryRepairUtils regRepair = new RegistryRepairUtils(logger);
                    // The null-conditional call skips the write without throwing when the helper
                    // returns no key.
                    regRepair.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true)?.SetValue("ShowSpyZookaUpgrade", "1");
                }

                //for local machine hklm
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Belvarex") != null)
                {
                    try
                    {
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Belvarex").CopyTo(Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\SpyZooka", true));
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("Software\\Belvarex");
                    }
                    catch (Exception) { }
                }
            }
            
            var regrepairtool = new RegistryRepairUtils(logger);
            var key = regrepairtool.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);
            // using accepts a null reference and then calls nothing, so this disposes the key only
            // when it was opened. If it cannot be opened, no property below is set: bools stay
            // false, numbers 0, strings null, dates DateTime.MinValue, and the lists stay empty.
            using (key)
            if (key != null)
            {
                // Flags are compared as text. A string "1" or a DWORD 1 both give true, while
                // "true", "yes" or a missing value (default 0) give false.
                var autoScan = key.GetValue("EnableScheduling", 0);
                IsScanSchedulingEnabled = autoScan.ToString() == "1";

                // The initializer does not survive a failed parse, because TryParse always assigns
                // its out argument. A stored "abc" therefore becomes 0, not 1. A missing value
                // still ends at 1 through the GetValue default.
                int action = 1;
                int.TryParse(key.GetValue("AutoScanAction", 1).ToString(), out action);
                AutoScanAction = action;

                int interval = 1;
                int.TryParse(key.GetValue("AutoScanDaysInterval", 1).ToString(), out interval);
                AutoScanDaysInterval = interval;

                // Dates are stored as tick counts. A missing value defaults to the current moment,
                // and an unparsable one yields 0 ticks, which is DateTime.MinValue. A negative or
                // too-large count makes the DateTime constructor throw
                // ArgumentOutOfRangeException.
                long dateStart = 1;
                long.TryParse(key.GetValue("AutoScanStartDate", DateTime.Now.Ticks).ToString(), out dateStart);
                AutoScanStartDate = new DateTime(dateStart);

                // Time parts are kept as the stored text with no range check. With nothing stored
                // they read "1", "0" and "AM", and the minute is not zero-padded, unlike the
                // update minute further down.
                var autoScanTimeHour = key.GetValue("ScheduleHour", 1);
                AutoScanTimeHour = autoScanTimeHour.ToString();
                var autoScantimeMin = key.GetValue("ScheduleMinute", 0);
                AutoScanTimeMinute = autoScantimeMin.ToString();
                var autoScanTimeAMPM = key.GetValue("ScheduleAMPM", "AM");
                AutoScanTimeAMPM = autoScanTimeAMPM.ToString();

                var autoScanWhenIdle = key.GetValue("AutoScanWhenIdle", 0);
                AutoScanWhenIdle = autoScanWhenIdle.ToString() == "1";

                // The same TryParse rule applies: a missing value gives 1 through the default,
                // while a malformed one gives 0.
                int action2 = 0;
                int.TryParse(key.GetValue("AutoScanMissedTaskAction", 1).ToString(), out action2);
                AutoScanMissedTaskAction = action2;

                var autoTuneup = key.GetValue("IsTuneupSchedulingEnabled", 0);
                IsTuneupSchedulingEnabled = autoTuneup.ToString() == "1";

                int action3 = 1;
                int.TryParse(key.GetValue("AutoTuneupAction", 1).ToString(), out action3);
                AutoTuneupAction = action3;

                int interval2 = 1;
                int.TryParse(key.GetValue("AutoTuneupDaysInterval", 1).ToString(), out interval2);
                AutoTuneupDaysInterval = interval2;

                var autoTuneupTimeHour = key.GetValue("ScheduledTuneupHour", 1);
                ScheduledTuneupHour = autoTuneupTimeHour.ToString();
                var autoTuneuptimeMin = key.GetValue("ScheduledTuneupMinute", 0);
                ScheduledTuneupMinute = autoTuneuptimeMin.ToString();
                var autoTuneupTimeAMPM = key.GetValue("ScheduledTuneupAMPM", "AM");
                ScheduledTuneupAMPM = autoTuneupTimeAMPM.ToString();

                long dateStart2 = 1;
                long.TryParse(key.GetValue("AutoTuneupStartDate", DateTime.Now.Ticks).ToString(), out dateStart2);
                AutoTuneupStartDate = new DateTime(dateStart2);

                var autoTuneupWhenIdle = key.GetValue("AutoTuneupWhenIdle", 0);
                AutoTuneupWhenIdle = autoTuneupWhenIdle.ToString() == "1";

                int action4 = 0;
                int.TryParse(key.GetValue("AutoTuneupMissedTaskAction", 1).ToString(), out action4);
                AutoTuneupMissedTaskAction = action4;

                var autoShred = key.GetValue("IsShredSchedulingEnabled", 0);
                IsShredSchedulingEnabled = autoShred.ToString() == "1";

                // as string yields null when the value is absent or stored as a non-string kind
                // such as a DWORD.
                SelectedDrive = key.GetValue("SelectedDrive", "") as string;

                int option1 = 0;
                int.TryParse(key.GetValue("DriveShredOption", 0).ToString(), out option1);
                DriveShredOption = option1;

                int option2 = 0;
                int.TryParse(key.GetValue("ShredOperationType", 0).ToString(), out option2);
                ShredOperationType = option2;

                long dateStart3 = 1;
                long.TryParse(key.GetValue("AutoShredStartDate", DateTime.Now.Ticks).ToString(), out dateStart3);
                AutoShredStartDate = new DateTime(dateStart3);

                var autoShredTimeHour = key.GetValue("SelectedShredHour", 1);
                SelectedShredHour = autoShredTimeHour.ToString();
                var autoShredtimeMin = key.GetValue("SelectedShredMinute", 0);
                SelectedShredMinute = autoShredtimeMin.ToString();
                var autoShredTimeAMPM = key.GetValue("SelectedShredAMPM", "AM");
                SelectedShredAMPM = autoShredTimeAMPM.ToString();

                int days = 1;
                int.TryParse(key.GetValue("AutoShredDaysInterval", 1).ToString(), out days);
                AutoShredDaysInterval = days;

                // The GetValue default and the "1" comparison are chained on one line here, with
                // the same outcome as the two-step form used elsewhere.
                AutoShredWhenIdle = key.GetValue("AutoShredWhenIdle", 0).ToString() == "1";

                int action5 = 0;
                int.TryParse(key.GetValue("AutoShredMissedTaskAction", 1).ToString(), out action5);
                AutoShredMissedTaskAction = action5;

                var autoRun = key.GetValue("AutoRunOnStartup", 0);
                IsAutoRunOnStartup = autoRun.ToString() == "1";

                var ScanNotificationOption = key.GetValue("DisableScanNotifications", 0);
                DisableScanNotifications = ScanNotificationOption.ToString() == "1";

                var UpdateNotificationOption = key.GetValue("DisableUpdateNotifications", 0);
                DisableUpdateNotifications = UpdateNotificationOption.ToString() == "1";
                
                var autoRepair = key.GetValue("CloseAfterRepair", 0);
                IsCloseAfterRepair = autoRepair.ToString() == "1";

                var autoRepair1 = key.GetValue("AutoRepair", 0);
                IsAutoRepairAfterScan = autoRepair1.ToString() == "1";

                //ignore keys
                Microsoft.Win32.RegistryKey ignoredKey = key.OpenSubKey("IgnoreKeys");

                // The subkey is opened read-only. Its value names are the indexes Save writes
                // ("0", "1", ...). Only the data are kept, so list order follows the order
                // GetValueNames returns, not the numeric names.
                using (ignoredKey)
                if (ignoredKey != null)
                {
                    var valuesArray = ignoredKey.GetValueNames();
                    IgnoredKeys.Clear();

                    foreach (var value in valuesArray)
                    {
                        // An empty name is the key's default value, which Save never writes, so it
                        // is skipped. GetValue returns null for a value that no longer exists, and
                        // that entry is skipped too.
                        if (value.ToString() != "")
                        {
                            var ignorevalue = ignoredKey.GetValue(value);
                            if (ignorevalue != null)
                                IgnoredKeys.Add(ignorevalue.ToString());
                        }
                    }
                }
                
                // Unlike most flags here, this one and EnableAutoUpdate default to enabled: an
                // absent value reads as 1 and so gives true.
                var notificationEnabled = key.GetValue("EnableScanNotifications", 1);
                EnableScanNotifications = notificationEnabled.ToString() == "1";

                var autoUpdate = key.GetValue("EnableAutoUpdate", 1);
                IsAutoUpdateEnabled = autoUpdate.ToString() == "1";

                var checkUpdates = key.GetValue("EnableCheckUpdatesOnStartup", 0);
                IsCheckForUpdatesOnStartup = checkUpdates.ToString() == "1";

                var notifyUpdates = key.GetValue("EnableNotifyUpdates", 0);
                IsUpdateNotificationEnabled = notifyUpdates.ToString() == "1";
                
                var ScheduledUpdateHour = key.GetValue("ScheduledUpdateHour", 2);
                SelectedUpdateHour = ScheduledUpdateHour.ToString();

                // The minute is normalised to two digits. A stored 5 becomes "05", while "30"
                // stays as it is. SaveSchedulerSettings writes the padded text back.
                var ScheduledUpdateMinute = key.GetValue("ScheduledUpdateMinute", 0).ToString();

                if (ScheduledUpdateMinute.Length == 1)
                {
                    ScheduledUpdateMinute = "0" + ScheduledUpdateMinute;
                }

                SelectedUpdateMinute = ScheduledUpdateMinute;
               
                int type;
                // Unlike the TryParse reads above, int.Parse throws FormatException on non-numeric
                // text, and that exception leaves the constructor. Any number that matches none of
                // the three cases, such as 7, falls back to Daily, so after loading the property
                // always holds one of these three members.
                type = int.Parse(key.GetValue("ScheduledUpdateType", 0).ToString());
                switch (type)
                {
                    case (int)IntervalOptions.Daily:
                        ScheduledUpdateType = IntervalOptions.Daily;
                        break;
                    case (int)IntervalOptions.Weekly:
                        ScheduledUpdateType = IntervalOptions.Weekly;
                        break;
                    case (int)IntervalOptions.Monthly:
                        ScheduledUpdateType = IntervalOptions.Monthly;
                        break;
                    default:
                        ScheduledUpdateType = IntervalOptions.Daily;
                        break;
                }

                int day;
                // int.Parse applies here too. The number is narrowed to short and cast to the
                // task-scheduler enum without validation, so any stored integer gives an enum
                // value even if it names no defined member. The default is the string "1".
                day = int.Parse(key.GetValue("ScheduledUpdateDayOfWeek", "1").ToString());
                ScheduledUpdateDayOfWeek = (DaysOfTheWeek)(short)day;

                var ScheduledAmPm = key.GetValue("ScheduledUpdateMeridiem", "AM");
                SelectedUpdateAMPM = ScheduledAmPm.ToString();

                var isSpywareDatabaseAutoUpdate = key.GetValue("IsSpywareDatabaseAutoUpdate", 0);
                IsSpywareDatabaseAutoUpdate = isSpywareDatabaseAutoUpdate.ToString() == "1";

                var isSilentBugReportingEnabled = key.GetValue("IsSilentBugReportingEnabled", 0);
                IsSilentBugReportingEnabled = isSilentBugReportingEnabled.ToString() == "1";
                
                var rightclickShredderEnabled = key.GetValue("IsRightClickShredderEnabled", 1);
                IsRightClickShredderEnabled = rightclickShredderEnabled.ToString() == "1";

                var isSubscriptionExpiredNotification = key.GetValue("IsSubscriptionExpiredNotificationEnabled", 0);
                IsSubscriptionExpiredNotificationEnabled = isSubscriptionExpiredNotification.ToString() == "1";

                // This popup flag and the next one are seeded: when the value is absent it is
                // written back as enabled and treated as "1". The seed stores an int, which
                // SetValue keeps as a DWORD, while the save methods later write the string "1".
                // Both forms read back as true.
                var isUninsatllAppPopupEnabled = key.GetValue("IsUninsatllAppPopupEnabled");
                if (isUninsatllAppPopupEnabled == null)
                {
                    key.SetValue("IsUninsatllAppPopupEnabled", 1);
                    isUninsatllAppPopupEnabled = "1";
                }
                IsUninsatllAppPopupEnabled = isUninsatllAppPopupEnabled.ToString() == "1";

                var isUninsatllAppCleanedPopupEnabled = key.GetValue("IsUninsatllAppCleanedPopupEnabled");
                if (isUninsatllAppCleanedPopupEnabled == null)
                {
                    key.SetValue("IsUninsatllAppCleanedPopupEnabled", 1);
                    isUninsatllAppCleanedPopupEnabled = "1";
                }
                IsUninsatllAppCleanedPopupEnabled = isUninsatllAppCleanedPopupEnabled.ToString() == "1";

                var IsSmartScanPopupEnabled = key.GetValue("IsSmartScanPopupEnabled");
                if (IsSmartScanPopupEnabled == null)
                {
                    // This seed writes the string "1" instead of an int; either form compares
                    // equal after ToString().
                    key.SetValue("IsSmartScanPopupEnabled", "1");
                    IsSmartScanPopupEnabled = "1";
                }
                this.IsSmartScanPopupEnabled = IsSmartScanPopupEnabled.ToString() == "1";

                // A missing size is seeded as "1", and an unparsable one becomes 0. Parsing uses
                // the current culture, as does the ToString in SaveSchedulerSettings, so "1.5"
                // round-trips only while the culture's decimal separator stays the same.
                double cleanSize = 1;
                var cSize = key.GetValue("SmartScanCleanSize");
                if (cSize == null)
                {
                    key.SetValue("SmartScanCleanSize", "1");
                    cleanSize = 1;
                }
                else
                {
                    double.TryParse(cSize.ToString(),out cleanSize);
                }
                SmartScanCleanSize = cleanSize;

                // The unit is restricted to exactly "MBs" or "GBs", compared case-sensitively. Any
                // other value, such as "MB" or "gbs", and a missing value are both overwritten in
                // the registry with "MBs".
                var cUnit = key.GetValue("SmartScanCleanUnit");
                if (cUnit != null)
                {
                    if (cUnit.ToString() == "MBs" || cUnit.ToString() == "GBs")
                    {
                        SmartScanCleanUnit = cUnit.ToString(); 
                    }
                    else
                    {
                        key.SetValue("SmartScanCleanUnit","MBs");
                        SmartScanCleanUnit = "MBs";
                    }
                }
                else
                {
                    key.SetValue("SmartScanCleanUnit", "MBs");
                    SmartScanCleanUnit = "MBs";
                }
              
                var autoClean = key.GetValue("IsSmartScanCleanEnabled",0);
                IsSmartScanCleanEnabled = autoClean.ToString() == "1";

                int deleteOption = 0;
                int.TryParse(key.GetValue("FileDeleteOption", 0).ToString(), out deleteOption);
                // The integer is cast to the enum without a range check, so an undefined number is
                // kept as an unnamed ShredType value, while a malformed one gives 0.
                // MonitoringAction below follows the same rule.
                FileDeleteOption = (ShredType)deleteOption;

                int monitoringAction = 0;
                int.TryParse(key.GetValue("MonitoringAction", 0).ToString(), out monitoringAction);
                MonitoringAction = (MonitoringAction)monitoringAction;
                
                var IsRightClickUninstallEnabled = key.GetValue("IsRightClickUninstallEnabled", 1);
                this.IsRightClickUninstallEnabled = IsRightClickUninstallEnabled.ToString() == "1";

                var NewServicePopupEnabled = key.GetValue("NewServicePopupEnabled", 1);
                this.NewServicePopupEnabled = NewServicePopupEnabled.ToString() == "1";

                var IsTuneupNotificationEnabled = key.GetValue("IsTuneupNotificationEnabled", 1);
                this.IsTuneupNotificationEnabled = IsTuneupNotificationEnabled.ToString() == "1";

                // as string leaves these null when the values are absent or not stored as strings.
                // CID has a private setter, so this load is the only place it is assigned. UID can
                // be set by callers and is written by SaveFreeVersionSettings.
                CID =  key.GetValue("CID", null) as string;
                UID = key.GetValue("UID", null) as string;
            }
        }

        #region General Settings
        /// <summary>
        /// Each flag in this group is loaded in the constructor and written by both Save and
        /// SaveFreeVersionSettings, except the two repair flags, which only Save writes.
        /// </summary>
        public bool EnableScanNotifications { get; set; }
        public bool IsAutoRunOnStartup { get; set; }
        public bool DisableUpdateNotifications { get; set; }
        public bool DisableScanNotifications { get; set; }
        public bool IsCloseAfterRepair { get; set; }
        public bool IsAutoRepairAfterScan { get; set; }
        #endregion

        #region Scheduled Scanning Settings
        /// <summary>
        /// Scheduled-scan values are written only by SaveSchedulerSettings. Some registry names
        /// differ from the property names, for example EnableScheduling and ScheduleHour.
        /// </summary>
        public bool IsScanSchedulingEnabled { get; set; }
        public int AutoScanAction { get; set; }
        public DateTime AutoScanStartDate { get; set; }
        public int AutoScanDaysInterval { get; set; }
        public string AutoScanTimeHour { get; set; }
        public string AutoScanTimeMinute { get; set; }
        public string AutoScanTimeAMPM { get; set; }
        public bool AutoScanWhenIdle { get; set; }
        public int AutoScanMissedTaskAction { get; set; }
        #endregion

        #region Scheduled Tuneup Settings
        /// <summary>
        /// These are also written only by SaveSchedulerSettings, under registry names such as
        /// IsTuneupSchedulingEnabled and ScheduledTuneupHour.
        /// </summary>
        public bool IsTuneupSchedulingEnabled { get; set; }
        public int AutoTuneupAction { get; set; }
        public DateTime AutoTuneupStartDate { get; set; }
        public int AutoTuneupDaysInterval { get; set; }
        public string ScheduledTuneupHour { get; set; }
        public string ScheduledTuneupMinute { get; set; }
        public string ScheduledTuneupAMPM { get; set; }
        public bool AutoTuneupWhenIdle { get; set; }
        public int AutoTuneupMissedTaskAction { get; set; }
        #endregion

        #region Auto Shredding Settings

        /// <summary>
        /// The shredding schedule is written by SaveSchedulerSettings. SelectedDrive is written as
        /// given, and SetValue throws ArgumentNullException for a null value, which that method
        /// does not catch.
        /// </summary>
        public bool IsShredSchedulingEnabled { get; set; }

        public int DriveShredOption { get; set; }

        public int ShredOperationType { get; set; }

        public string SelectedDrive { get; set; }
        public DateTime AutoShredStartDate { get; set; }
        public string SelectedShredHour { get; set; }
        public string SelectedShredMinute { get; set; }
        public string SelectedShredAMPM { get; set; }
        public int AutoShredDaysInterval { get; set; }
        public bool AutoShredWhenIdle { get; set; }
        public int AutoShredMissedTaskAction { get; set; }
        #endregion

        #region Monitoring Settings
        /// <summary>
        /// Loaded from an integer, and written back by SaveSchedulerSettings as the integer's text.
        /// </summary>
        public MonitoringAction MonitoringAction { get; set; }
        #endregion

        #region ignorekeys Settings
        /// <summary>
        /// IgnoredKeys round-trips through the IgnoreKeys subkey. The other two lists are only
        /// initialised here; this class neither loads nor saves them.
        /// </summary>
        public List<string> IgnoredRegistryKeys { get; set; }
        public List<string> IgnoredRegistryValues { get; set; }
        public List<string> IgnoredKeys { get; set; }

        #endregion

        #region Automatic Update

        public bool IsAutoUpdateEnabled { get; set; }

        /// <summary>
        /// SaveSchedulerSettings stores the member's integer value, which the constructor's switch
        /// maps back on the next load.
        /// </summary>
        public IntervalOptions ScheduledUpdateType { get; set; }

        /// <summary>
        /// Saved only while ScheduledUpdateType is Weekly. For other types the previously stored
        /// day stays in the registry and is reloaded next time.
        /// </summary>
        public DaysOfTheWeek ScheduledUpdateDayOfWeek { get; set; }
        public string SelectedUpdateHour { get; set; }
        public string SelectedUpdateMinute { get; set; }
        public string SelectedUpdateAMPM { get; set; }

        public bool IsCheckForUpdatesOnStartup { get; set; }
        public bool IsUpdateNotificationEnabled { get; set; }
        #endregion
        
        public bool IsSpywareDatabaseAutoUpdate { get; set; }

        public bool IsSilentBugReportingEnabled { get; set; }
        
        public bool IsRightClickShredderEnabled { get; set; }
        
        public bool IsSubscriptionExpiredNotificationEnabled { get; set; }

        /// <summary>
        /// Seeded to enabled on first load and written by all three save methods, like the
        /// cleaned-popup and smart-scan popup flags.
        /// </summary>
        public bool IsUninsatllAppPopupEnabled { get; set; }
        
        public bool IsRightClickUninstallEnabled { get; set; }
        
        public bool NewServicePopupEnabled { get; set; }
        #region Registry Cleaner popup
        public bool IsUninsatllAppCleanedPopupEnabled { get; set; }
        #endregion

        #region Smart Scan
        public bool IsSmartScanPopupEnabled { get; set; }
        public bool IsSmartScanCleanEnabled { get; set; }

        /// <summary>
        /// Size and unit are written only by SaveSchedulerSettings, where a null unit makes the
        /// ToString call throw.
        /// </summary>
        public double SmartScanCleanSize { get; set; }
        public string SmartScanCleanUnit { get; set; }

        /// <summary>
        /// Written only by SaveFreeVersionSettings, as the text of its integer value.
        /// </summary>
        public ShredType FileDeleteOption { get; set; }
        #endregion
        
        /// <summary>
        /// Loaded with a default of enabled; of the three save methods, only
        /// SaveFreeVersionSettings writes it.
        /// </summary>
        public bool IsTuneupNotificationEnabled { get; set; }

        public string CID
        {
            get;
            private set;
        }

        public string UID { get; set; }

        /// <summary>
        /// Writes the general flags, the ignore list and the popup flags, then returns an already
        /// completed task because every write happens synchronously before return. Every exception
        /// is swallowed, so after a mid-way failure the earlier values stay written and the later
        /// ones are not.
        /// </summary>
        public Task Save()
        {
            var regrepairtool = new RegistryRepairUtils(_logger);
            var key = regrepairtool.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);
            using (key)
            if (key != null)
            {
                try
                {
                    key.SetValue("EnableScanNotifications", EnableScanNotifications ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("AutoRunOnStartup", IsAutoRunOnStartup ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("DisableScanNotifications", DisableScanNotifications ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("DisableUpdateNotifications", DisableUpdateNotifications ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("CloseAfterRepair", IsCloseAfterRepair ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("AutoRepair", IsAutoRepairAfterScan ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsSilentBugReportingEnabled", IsSilentBugReportingEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsRightClickUninstallEnabled", IsRightClickUninstallEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsRightClickShredderEnabled", IsRightClickShredderEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("NewServicePopupEnabled", NewServicePopupEnabled ? "1" : "0", RegistryValueKind.String);

                    #region save ignore keys

                    try
                    {
                        // DeleteSubKeyTree throws when the subkey is absent, as on the first save,
                        // and the catch lets the method go on. Removing the whole subkey first
                        // drops entries left from a longer earlier list.
                        key.DeleteSubKeyTree("IgnoreKeys");
                    }
                    catch (Exception) { }

                    key.CreateSubKey("IgnoreKeys")?.Dispose();
                    Microsoft.Win32.RegistryKey ignoredKey = key.OpenSubKey("IgnoreKeys", true);

                    // k becomes each value's name. It advances for empty strings too, so ["a", "",
                    // "b"] is stored as "0"=a and "2"=b. The load ignores names, so the gap does
                    // not matter. A null item throws inside the per-item try and is skipped before
                    // k advances.
                    int k = 0;
                    using (ignoredKey)
                    if (ignoredKey != null)
                    {
                        foreach (var item in IgnoredKeys)
                        {
                            try
                            {
                                if (item.ToString() != "")
                                {
                                    ignoredKey.SetValue(k.ToString(), item, RegistryValueKind.String);
                                }
                                k++;
                            }
                            catch (Exception) { }
                        }
                    }
                    #endregion

                    key.SetValue("EnableNotifyUpdates", IsUpdateNotificationEnabled ? "1" : "0", RegistryValueKind.String);

                    key.SetValue("IsSubscriptionExpiredNotificationEnabled", IsSubscriptionExpiredNotificationEnabled ? "1" : "0", RegistryValueKind.String);
                    
                    key.SetValue("IsUninsatllAppPopupEnabled", IsUninsatllAppPopupEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsUninsatllAppCleanedPopupEnabled", IsUninsatllAppCleanedPopupEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsSmartScanPopupEnabled", IsSmartScanPopupEnabled ? "1" : "0", RegistryValueKind.String);
                }
                catch (Exception)
                {

                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes a different subset from Save. It adds FileDeleteOption, EnableAutoUpdate,
        /// IsTuneupNotificationEnabled and UID, and leaves out the repair flags and the ignore
        /// list. The writes finish synchronously, and the returned task only completes about 500 ms
        /// later on a thread-pool thread. Exceptions are swallowed as in Save.
        /// </summary>
        public Task SaveFreeVersionSettings()
        {
            var regrepairtool = new RegistryRepairUtils(_logger);
            var key = regrepairtool.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);
            using (key)
            if (key != null)
            {
                try
                {
                    key.SetValue("EnableScanNotifications", EnableScanNotifications ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("AutoRunOnStartup", IsAutoRunOnStartup ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("DisableScanNotifications", DisableScanNotifications ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("DisableUpdateNotifications", DisableUpdateNotifications ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsSilentBugReportingEnabled", IsSilentBugReportingEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsRightClickShredderEnabled", IsRightClickShredderEnabled ? "1" : "0", RegistryValueKind.String);
                    // With kind String, SetValue stores the integer's text, so 2 is stored as "2",
                    // which the constructor's TryParse reads back.
                    key.SetValue("FileDeleteOption", (int)FileDeleteOption, RegistryValueKind.String);
                    key.SetValue("IsUninsatllAppPopupEnabled", IsUninsatllAppPopupEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsUninsatllAppCleanedPopupEnabled", IsUninsatllAppCleanedPopupEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsSmartScanPopupEnabled", IsSmartScanPopupEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsRightClickUninstallEnabled", IsRightClickUninstallEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("EnableAutoUpdate", IsAutoUpdateEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("NewServicePopupEnabled", NewServicePopupEnabled ? "1" : "0", RegistryValueKind.String);
                    key.SetValue("IsTuneupNotificationEnabled", IsTuneupNotificationEnabled ? "1" : "0", RegistryValueKind.String);
                    // SetValue throws for a null UID. Because this is the last write in the try,
                    // every earlier value is already stored when that happens.
                    key.SetValue("UID", UID , RegistryValueKind.String);
                }
                catch (Exception)
                {

                }
            }
            return Task.Run(() => System.Threading.Thread.Sleep(500));
        }

        /// <summary>
        /// Writes the schedule, update, shredding, monitoring and smart-scan settings. There is no
        /// try/catch here, so any SetValue failure, such as a null string property, reaches the
        /// caller and leaves the earlier writes in place. The returned task again completes about
        /// 500 ms after the synchronous writes.
        /// </summary>
        public Task SaveSchedulerSettings()
        {
            var regrepairtool = new RegistryRepairUtils(_logger);
            var key = regrepairtool.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);
            using (key)
            if (key != null)
            {
                #region Auto Scan
                key.SetValue("EnableScheduling", IsScanSchedulingEnabled ? "1" : "0", RegistryValueKind.String);
                // Numbers are stored as text with kind String, so 3 becomes "3", which matches the
                // TryParse reads in the constructor.
                key.SetValue("AutoScanAction", AutoScanAction, RegistryValueKind.String);
                key.SetValue("AutoScanDaysInterval", AutoScanDaysInterval, RegistryValueKind.String);
                // Ticks are stored as digit text and read back by long.TryParse, so the full
                // value, time of day included, round-trips. The DateTime kind is not stored, so a
                // reloaded date has DateTimeKind.Unspecified.
                key.SetValue("AutoScanStartDate", AutoScanStartDate.Ticks, RegistryValueKind.String);
                key.SetValue("ScheduleHour", AutoScanTimeHour, RegistryValueKind.String);
                key.SetValue("ScheduleMinute", AutoScanTimeMinute, RegistryValueKind.String);
                key.SetValue("ScheduleAMPM", AutoScanTimeAMPM, RegistryValueKind.String);
                key.SetValue("AutoScanWhenIdle", AutoScanWhenIdle ? "1" : "0", RegistryValueKind.String);
                key.SetValue("AutoScanMissedTaskAction", AutoScanMissedTaskAction, RegistryValueKind.String);
                #endregion

                #region Auto Tuneup
                key.SetValue("IsTuneupSchedulingEnabled", IsTuneupSchedulingEnabled ? "1" : "0", RegistryValueKind.String);
                key.SetValue("AutoTuneupAction", AutoTuneupAction, RegistryValueKind.String);
                key.SetValue("AutoTuneupDaysInterval", AutoTuneupDaysInterval, RegistryValueKind.String);
                key.SetValue("AutoTuneupStartDate", AutoTuneupStartDate.Ticks, RegistryValueKind.String);
                key.SetValue("ScheduledTuneupHour", ScheduledTuneupHour, RegistryValueKind.String);
                key.SetValue("ScheduledTuneupMinute", ScheduledTuneupMinute, RegistryValueKind.String);
                key.SetValue("ScheduledTuneupAMPM", ScheduledTuneupAMPM, RegistryValueKind.String);
                key.SetValue("AutoTuneupWhenIdle", AutoTuneupWhenIdle ? "1" : "0", RegistryValueKind.String);
                key.SetValue("AutoTuneupMissedTaskAction", AutoTuneupMissedTaskAction, RegistryValueKind.String);
                #endregion

                #region Auto Update
                key.SetValue("EnableAutoUpdate", IsAutoUpdateEnabled ? "1" : "0", RegistryValueKind.String);
                key.SetValue("ScheduledUpdateHour", SelectedUpdateHour, RegistryValueKind.String);
                key.SetValue("ScheduledUpdateMinute", SelectedUpdateMinute, RegistryValueKind.String);
                key.SetValue("ScheduledUpdateMeridiem", SelectedUpdateAMPM, RegistryValueKind.String);

                // The enum is stored as its integer text, which the constructor's int.Parse and
                // switch turn back into the same member.
                key.SetValue("ScheduledUpdateType", (int)ScheduledUpdateType, RegistryValueKind.String);

                if (ScheduledUpdateType == IntervalOptions.Weekly)
                    key.SetValue("ScheduledUpdateDayOfWeek", (int)ScheduledUpdateDayOfWeek, RegistryValueKind.String);
                #endregion

                #region shredding
                key.SetValue("IsShredSchedulingEnabled", IsShredSchedulingEnabled ? "1" : "0", RegistryValueKind.String);

                key.SetValue("SelectedDrive", SelectedDrive, RegistryValueKind.String);

                key.SetValue("ShredOperationType", ShredOperationType, RegistryValueKind.String);

                key.SetValue("DriveShredOption", DriveShredOption, RegistryValueKind.String);

                key.SetValue("AutoShredStartDate", AutoShredStartDate.Ticks, RegistryValueKind.String);

                key.SetValue("SelectedShredHour", SelectedShredHour, RegistryValueKind.String);
                key.SetValue("SelectedShredMinute", SelectedShredMinute, RegistryValueKind.String);
                key.SetValue("SelectedShredAMPM", SelectedShredAMPM, RegistryValueKind.String);
                key.SetValue("AutoShredDaysInterval", AutoShredDaysInterval, RegistryValueKind.String);
                key.SetValue("AutoShredWhenIdle", AutoShredWhenIdle ? "1" : "0", RegistryValueKind.String);
                key.SetValue("AutoShredMissedTaskAction", AutoShredMissedTaskAction, RegistryValueKind.String);
                #endregion

                #region Perpetual monitoring
                key.SetValue("MonitoringAction", (int)MonitoringAction, RegistryValueKind.String);
                #endregion

                key.SetValue("IsSpywareDatabaseAutoUpdate", IsSpywareDatabaseAutoUpdate ? "1" : "0", RegistryValueKind.String);

                key.SetValue("EnableCheckUpdatesOnStartup", IsCheckForUpdatesOnStartup ? "1" : "0", RegistryValueKind.String);

                key.SetValue("IsUninsatllAppPopupEnabled", IsUninsatllAppPopupEnabled ? "1" : "0", RegistryValueKind.String);
                key.SetValue("IsUninsatllAppCleanedPopupEnabled", IsUninsatllAppCleanedPopupEnabled ? "1" : "0", RegistryValueKind.String);
                key.SetValue("IsSmartScanPopupEnabled", IsSmartScanPopupEnabled ? "1" : "0", RegistryValueKind.String);
                key.SetValue("IsSmartScanCleanEnabled", IsSmartScanCleanEnabled ? "1" : "0", RegistryValueKind.String);
                // ToString uses the current culture, matching the constructor's double.TryParse.
                key.SetValue("SmartScanCleanSize", SmartScanCleanSize.ToString(), RegistryValueKind.String);
                key.SetValue("SmartScanCleanUnit", SmartScanCleanUnit.ToString(), RegistryValueKind.String);
            }
            return Task.Run(() => System.Threading.Thread.Sleep(500));
        }

        /// <summary>
        /// Opens the key read-only just to test whether it is present, and disposes the handle
        /// before returning. OpenSubKey returns null for a missing key.
        /// </summary>
        private static bool SubKeyExists(RegistryKey root, string name)
        {
            using (var subKey = root.OpenSubKey(name))
            {
                return subKey != null;
            }
        }

        /// <summary>
        /// Returns one entry per line of the file, blank lines included. It returns an empty list
        /// when the file is absent or reading it throws.
        /// </summary>
        List<string> LoadIgnoredItems()
        {
            if (File.Exists(_ignoredItemsFilename))
            {
                try
                {
                    return File.ReadAllLines(_ignoredItemsFilename).ToList();

                }
                catch (Exception) { }
            }
            return new List<string>();
        }
    }
}
