/*
 * Loads the utility's preferences from one per-user registry key into plain properties when an
 * instance is built, and writes groups of them back through three save methods. Before reading
 * anything, the constructor makes sure the settings key exists under HKCU, and under HKLM when the
 * process is elevated. It then moves keys from the older product name and queues machine-wide
 * migration on a background task. Each value is read with a default and normalised: flags become
 * bools by comparing their string form with "1", numbers go through TryParse, and dates are kept
 * as tick counts. Each save method reopens the key and writes string values, so the registry, not
 * this object, is the state shared between instances.
 */
using Microsoft.Win32.TaskScheduler;
using Services.Admin;
using Services.Definitions;
using Services.Interfaces;
using Services.Startup;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Services.Settings
{
    /// <summary>
    /// Holds application settings for SpyZooka.
    /// </summary>
    class ApplicationSettings : IApplicationSettings
    {

        /// <summary>
        /// Passed to RegistryRepairUtils in each save method; the constructor uses its own logger
        /// parameter for every start-up step.
        /// </summary>
        private readonly ILog _logger;

        /// <summary>
        /// The steps run in a fixed order: make sure the keys exist, read the upgrade flag, migrate
        /// per-user legacy keys, queue machine migration, and only then load values, so the reads
        /// see migrated data. If the per-user key can't be opened for writing, every property keeps
        /// its type default (false, 0 or null) and the lists stay empty.
        /// </summary>
        public ApplicationSettings(ILog logger)
        {
            _logger = logger;
            // The lists are created before any registry call, so callers never see null lists,
            // even when every later step fails or the key can't be opened.
            IgnoredRegistryKeys = new List<string>();
            IgnoredRegistryValues = new List<string>();
            IgnoredKeys = new List<string>();
            IgnoredKeys.Clear();

            // OpenSubKey followed by CreateSubKey creates the key only when it is missing. The
            // check-then-create runs inside TryRegistry, so a denied or failed registry call is
            // logged and construction continues.
            TryRegistry(logger, "create HKCU settings key", () =>
            {
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SpyZooka") == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\SpyZooka");
                }
            });
            // Creating a key under HKLM needs an elevated process, so a non-elevated run skips
            // this step entirely and doesn't attempt the write.
            if (UacUtils.IsProcessElevated)
            {
                TryRegistry(logger, "create HKLM key", () =>
                {
                    if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\SpyZooka") == null)
                    {
                        Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\SpyZooka");
                    }
                });
            }

            //Display upgrade notification?
            var shouldShowMessage = RegistryUtils.GetRegistrySettingValue("ShowUpgradeNotification", true);

            // shouldShowMessage is read before this step and defaults to true when no stored value
            // exists, so it reflects the setting as it stood before any legacy keys were moved.
            TryRegistry(logger, "migrate HKCU old product keys", () =>
            {
                // MigrateHive returns the legacy key paths it moved. An empty list means nothing
                // was migrated, so the context-menu removal and the upgrade flag below are
                // skipped.
                var migratedLegacyKeys = LegacyNames.MigrateHive(Microsoft.Win32.Registry.CurrentUser);
                if (migratedLegacyKeys.Count == 0)
                {
                    return;
                }

                // After a migration, all three shell context-menu entries are removed. Any
                // exception here ends the lambda and is logged by TryRegistry, which also skips
                // the upgrade flag.
                RegistryUtils.RemoveShredderContextMenu();
                RegistryUtils.RemoveUninstallContextMenu();
                RegistryUtils.RemoveSpywareContextMenu();
                // The upgrade flag is set only when upgrade notifications are still allowed and
                // the migrated paths include this particular legacy key. The null-conditional
                // skips the write when the key can't be opened.
                if (shouldShowMessage && migratedLegacyKeys.Contains(@"Software\Belvarex"))
                {
                    var repair = new RegistryRepairUtils(logger);
                    repair.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true)?.SetValue("ShowSpyZookaUpgrade", "1");
                }
            });

            // The flag is assigned inside a lambda that TryRegistry runs synchronously, so its
            // value is ready for the check below. If the check throws, it stays false and machine
            // migration is not queued.
            var hklmPending = false;
            TryRegistry(logger, "check HKLM old product keys", () =>
            {
                hklmPending = LegacyNames.MachineNeedsMigration();
            });
            if (hklmPending)
            {
                // Machine-wide migration runs on a thread-pool task that is not awaited, so
                // construction never waits for it and its outcome is not visible here. The task is
                // handed to Forget with a label.
                Task.Run(() => AdminChannel.Run(
                    $"migrate HKLM old product keys",
                    new AdminRequest { Command = "MigrateLegacyMachineKey" },
                    () =>
                    {
                        // Migrate returns a failure message, or null on success. A message is
                        // raised as an exception so that AdminChannel.Run sees the step as failed.
                        var failure = LegacyMachineKey.Migrate();
                        if (failure != null)
                        {
                            throw new InvalidOperationException(failure);
                        }
                    })).Forget("ApplicationSettings: legacy HKLM key");
            }
            // The key is opened writable because some values below are written back into the
            // registry when they are missing.
            RegistryRepairUtils repairUtils = new RegistryRepairUtils(logger);

            Microsoft.Win32.RegistryKey _registerKey = repairUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);

            if (_registerKey != null)
            {

                // Flags may be stored as strings or as DWORDs; comparing ToString() with "1"
                // accepts either form. Any other value, such as "true" or 2, reads as false.
                var schedulingEnabled = _registerKey.GetValue("EnableScheduling", 0);
                IsScanSchedulingEnabled = schedulingEnabled.ToString() == "1" ? true : false;

                // TryParse sets its out argument to 0 when parsing fails, so a stored "abc" gives
                // 0, not the initial 1. The GetValue default of 1 applies only when the value is
                // absent.
                var _action = 1;
                _ = int.TryParse(_registerKey.GetValue("AutoScanAction", 1).ToString(), out _action);
                // The parsed action is passed through ScheduleDefaults.NotifyAsScanOnly before it
                // is stored, so AutoScanAction may differ from the raw registry number.
                AutoScanAction = ScheduleDefaults.NotifyAsScanOnly(_action);

                // The days interval is not range-checked: a stored 0 or a negative number is kept
                // as it is, and an unparsable value becomes 0.
                var dayInterval = 1;
                _ = int.TryParse(_registerKey.GetValue("AutoScanDaysInterval", 1).ToString(), out dayInterval);
                AutoScanDaysInterval = dayInterval;

                // Dates are stored as tick counts. An absent value defaults to the current time's
                // ticks, and ParseTicks is given the zero DateTime as its fallback for values it
                // can't read.
                AutoScanStartDate = StartupRules.ParseTicks(_registerKey.GetValue("AutoScanStartDate", DateTime.Now.Ticks), new DateTime(0));

                // Time parts stay strings (hour "1", minute "0", "AM" by default) and are written
                // back unchanged by SaveSchedulerSettings. Unlike the update minute further down,
                // the minute is not zero-padded here.
                AutoScanTimeHour = _registerKey.GetValue("ScheduleHour", 1).ToString();
                AutoScanTimeMinute = _registerKey.GetValue("ScheduleMinute", 0).ToString();
                AutoScanTimeAMPM = _registerKey.GetValue("ScheduleAMPM", "AM").ToString();

                var autoScanWhenIdle = _registerKey.GetValue("AutoScanWhenIdle", 0);
                AutoScanWhenIdle = autoScanWhenIdle.ToString() == "1" ? true : false;

                // The registry default of 1 applies when the value is absent; a stored value that
                // fails to parse gives 0 through TryParse.
                var _missedTaskAction = 0;
                _ = int.TryParse(_registerKey.GetValue("AutoScanMissedTaskAction", 1).ToString(), out _missedTaskAction);
                AutoScanMissedTaskAction = _missedTaskAction;

                // The tune-up block mirrors the scan block above with its own value names, and it
                // has the same defaults and the same TryParse behaviour.
                var schedulingTuneupEnabled = _registerKey.GetValue("IsTuneupSchedulingEnabled", 0);
                IsTuneupSchedulingEnabled = schedulingTuneupEnabled.ToString() == "1" ? true : false;

                var __action = 1;
                _ = int.TryParse(_registerKey.GetValue("AutoTuneupAction", 1).ToString(), out __action);
                AutoTuneupAction = __action;

                var _dayInterval = 1;
                _ = int.TryParse(_registerKey.GetValue("AutoTuneupDaysInterval", 1).ToString(), out _dayInterval);
                AutoTuneupDaysInterval = _dayInterval;

                ScheduledTuneupHour = _registerKey.GetValue("ScheduledTuneupHour", 1).ToString();
                ScheduledTuneupMinute = _registerKey.GetValue("ScheduledTuneupMinute", 0).ToString();
                ScheduledTuneupAMPM = _registerKey.GetValue("ScheduledTuneupAMPM", "AM").ToString();

                AutoTuneupStartDate = StartupRules.ParseTicks(_registerKey.GetValue("AutoTuneupStartDate", DateTime.Now.Ticks), new DateTime(0));

                var autoTuneupWhenIdle = _registerKey.GetValue("AutoTuneupWhenIdle", 0);
                AutoTuneupWhenIdle = autoTuneupWhenIdle.ToString() == "1" ? true : false;

                var _tuneupMissedTaskAction = 0;
                _ = int.TryParse(_registerKey.GetValue("AutoTuneupMissedTaskAction", 1).ToString(), out _tuneupMissedTaskAction);
                AutoTuneupMissedTaskAction = _tuneupMissedTaskAction;

                // Shred scheduling is not read from the registry; it always starts false when an
                // instance is built.
                IsShredSchedulingEnabled = false;
                // The as-cast gives null when the stored value is not a string, for example a
                // DWORD. An absent value gives the empty string.
                SelectedDrive = _registerKey.GetValue("SelectedDrive", "") as string;
                int _driveShredOption = 0;
                _ = int.TryParse(_registerKey.GetValue("DriveShredOption", 0).ToString(), out _driveShredOption);
                // The stored number is mapped through ShredTypes.FromSaved and cast back to int,
                // whereas FileDeleteOption below keeps the ShredType itself.
                DriveShredOption = (int)ShredTypes.FromSaved(_driveShredOption);

                int _autoShredOperationType = 0;
                _ = int.TryParse(_registerKey.GetValue("ShredOperationType", 0).ToString(), out _autoShredOperationType);
                ShredOperationType = _autoShredOperationType;

                AutoShredStartDate = StartupRules.ParseTicks(_registerKey.GetValue("AutoShredStartDate", DateTime.Now.Ticks), new DateTime(0));

                SelectedShredHour = _registerKey.GetValue("SelectedShredHour", 1).ToString();
                SelectedShredMinute = _registerKey.GetValue("SelectedShredMinute", 0).ToString();
                SelectedShredAMPM = _registerKey.GetValue("SelectedShredAMPM", "AM").ToString();

                var _shredDayInterval = 1;
                _ = int.TryParse(_registerKey.GetValue("AutoShredDaysInterval", 1).ToString(), out _shredDayInterval);
                AutoShredDaysInterval = _shredDayInterval;

                // This is the same "1" comparison as the other flags, written without the
                // intermediate variable.
                AutoShredWhenIdle = _registerKey.GetValue("AutoShredWhenIdle", 0).ToString() == "1";

                int _shredMissedTaskAction = 0;
                _ = int.TryParse(_registerKey.GetValue("AutoShredMissedTaskAction", 1).ToString(), out _shredMissedTaskAction);
                AutoShredMissedTaskAction = _shredMissedTaskAction;

                var autorun = _registerKey.GetValue("AutoRunOnStartup", 0);
                IsAutoRunOnStartup = autorun.ToString() == "1" ? true : false;

                var disableScanNotifications = _registerKey.GetValue("DisableScanNotifications", 0);
                DisableScanNotifications = disableScanNotifications.ToString() == "1" ? true : false;

                var disableUpdateNotifications = _registerKey.GetValue("DisableUpdateNotifications", 0);
                DisableUpdateNotifications = disableUpdateNotifications.ToString() == "1" ? true : false;

                var closeAfterRepair = _registerKey.GetValue("CloseAfterRepair", 0);
                IsCloseAfterRepair = closeAfterRepair.ToString() == "1" ? true : false;

                var autoRepair = _registerKey.GetValue("AutoRepair", 0);
                IsAutoRepairAfterScan = autoRepair.ToString() == "1" ? true : false;

                // The IgnoreKeys subkey holds one value per ignored item. Save names the values
                // with counters, so only the data is read here and the names are ignored.
                var ignoreKeysKey = _registerKey.OpenSubKey("IgnoreKeys");

                if (ignoreKeysKey != null)
                {
                    // IgnoredKeys is cleared before filling, so loading never adds entries to
                    // earlier ones. The empty name (the key's default value) is skipped, and so is
                    // null data.
                    string[] ignoredKeys = ignoreKeysKey.GetValueNames();
                    IgnoredKeys.Clear();
                    foreach (var ignoreKey in ignoredKeys)
                    {
                        if (ignoreKey.ToString() != "")
                        {
                            object ignoreKeysKeyValue = ignoreKeysKey.GetValue(ignoreKey);
                            if (ignoreKeysKeyValue != null)
                            {
                                IgnoredKeys.Add(ignoreKeysKeyValue.ToString());
                            }
                        }
                    }
                    ignoreKeysKey.Dispose();
                }

                // Scan notifications default to enabled when the value is absent, while
                // DisableScanNotifications above defaults to 0. The two flags are read and saved
                // independently.
                var enableScanNotifications = _registerKey.GetValue("EnableScanNotifications", 1);
                EnableScanNotifications = enableScanNotifications.ToString() == "1" ? true : false;

                //Auto-updates
                var autoUpdate = _registerKey.GetValue("EnableAutoUpdate", 1);
                // Auto-update also defaults to on when the value is absent. It is written back by
                // SaveFreeVersionSettings and SaveSchedulerSettings, but not by Save.
                IsAutoUpdateEnabled = autoUpdate.ToString() == "1";

                var updateOnStartup = _registerKey.GetValue("EnableCheckUpdatesOnStartup", 0);
                IsCheckForUpdatesOnStartup = updateOnStartup.ToString() == "1";

                var updateNotifications = _registerKey.GetValue("EnableNotifyUpdates", 0);
                IsUpdateNotificationEnabled = updateNotifications.ToString() == "1";

                //Previously edited hour
                var hour = _registerKey.GetValue("ScheduledUpdateHour", 2);
                // The hour defaults to 2 when absent and, like the other times, is kept as its
                // string form.
                SelectedUpdateHour = hour.ToString();

                //Previously edited minute
                string minute = _registerKey.GetValue("ScheduledUpdateMinute", 0).ToString();

                // A single-digit minute is padded, so a stored 5 reads as "05" and the default 0
                // as "00". Values of two or more characters are kept as stored.
                if (minute.Length == 1)
                {
                    minute = "0" + minute;
                }

                SelectedUpdateMinute = minute;

                //Previously edited update type
                int updateType = StartupRules.ParseInt(_registerKey.GetValue("ScheduledUpdateType", 0), 0);

                // A stored type of 0, 1 or 2 maps to Daily, Weekly or Monthly, and any other
                // number falls back to Daily. SaveSchedulerSettings writes
                // (int)ScheduledUpdateType, so this mapping has to match the enum's numbers.
                switch (updateType)
                {
                    case 0:
                        ScheduledUpdateType = IntervalOptions.Daily;
                        break;
                    case 1:
                        ScheduledUpdateType = IntervalOptions.Weekly;
                        break;
                    case 2:
                        ScheduledUpdateType = IntervalOptions.Monthly;
                        break;
                    default:
                        ScheduledUpdateType = IntervalOptions.Daily;
                        break;
                }

                //Previously updated day of the week
                var dayOfWeek = StartupRules.ParseInt(_registerKey.GetValue("ScheduledUpdateDayOfWeek", "1"), 1);

                // The parsed number is cast to DaysOfTheWeek without a range check. The registry
                // default is the string "1", and ParseInt falls back to 1.
                ScheduledUpdateDayOfWeek = (DaysOfTheWeek)dayOfWeek;


                //Previously updated AM/PM
                var meridiem = _registerKey.GetValue("ScheduledUpdateMeridiem", "AM");
                // The meridiem defaults to "AM" and is not validated, so any stored string is
                // kept.
                SelectedUpdateAMPM = meridiem.ToString();
                //Silent updates of spyware db
                var silentSpywareDbUpdates = _registerKey.GetValue("IsSpywareDatabaseAutoUpdate", 0);
                IsSpywareDatabaseAutoUpdate = silentSpywareDbUpdates.ToString() == "1";

                var silentBugReports = _registerKey.GetValue("IsSilentBugReportingEnabled", 0);
                IsSilentBugReportingEnabled = silentBugReports.ToString() == "1";
                var isRightClickShredderEnabled = _registerKey.GetValue("IsRightClickShredderEnabled", 1);
                IsRightClickShredderEnabled = isRightClickShredderEnabled.ToString() == "1";

                var isSubscriptionExpiredNotificationEnabled = _registerKey.GetValue("IsSubscriptionExpiredNotificationEnabled", 0);
                IsSubscriptionExpiredNotificationEnabled = isSubscriptionExpiredNotificationEnabled.ToString() == "1";

                // On first run these three popup values are missing. The constructor writes them
                // as enabled and treats them as on, so the key is seeded with defaults as a side
                // effect of loading.
                var isUninsatllAppPopupEnabled = _registerKey.GetValue("IsUninsatllAppPopupEnabled");
                if (isUninsatllAppPopupEnabled == null)
                {
                    // This is written as a DWORD 1, while the smart-scan popup below is written as
                    // the string "1" and Save writes strings. All of these read back as enabled
                    // because the comparison uses ToString().
                    _registerKey.SetValue("IsUninsatllAppPopupEnabled", 1);
                    isUninsatllAppPopupEnabled = "1";
                }
                IsUninsatllAppPopupEnabled = isUninsatllAppPopupEnabled.ToString() == "1";

                var isUninsatllAppCleanedNotif = _registerKey.GetValue("IsUninsatllAppCleanedPopupEnabled");
                if (isUninsatllAppCleanedNotif == null)
                {
                    _registerKey.SetValue("IsUninsatllAppCleanedPopupEnabled", 1);
                    isUninsatllAppCleanedNotif = "1";
                }
                IsUninsatllAppCleanedPopupEnabled = isUninsatllAppCleanedNotif.ToString() == "1";

                var isSmartScanPopupEnabled = _registerKey.GetValue("IsSmartScanPopupEnabled");
                if (isSmartScanPopupEnabled == null)
                {
                    _registerKey.SetValue("IsSmartScanPopupEnabled", "1");
                    isSmartScanPopupEnabled = "1";
                }
                IsSmartScanPopupEnabled = isSmartScanPopupEnabled.ToString() == "1";

                // The size defaults to 1.0 and the registry is seeded with "1" when the value is
                // absent. A present but unparsable value gives 0, because TryParse sets its out
                // argument to 0. Parsing uses the current culture.
                double size = 1.0;

                var smartScanCleanSize = _registerKey.GetValue("SmartScanCleanSize");
                if (smartScanCleanSize == null)
                {
                    _registerKey.SetValue("SmartScanCleanSize", "1");
                    size = 1.0;
                }
                else
                {
                    _ = double.TryParse(smartScanCleanSize.ToString(), out size);
                }

                SmartScanCleanSize = size;
                
                var smartScanCleanUnit = _registerKey.GetValue("SmartScanCleanUnit");
                // Only "MBs" and "GBs" are accepted. Anything else, for example "KB" or an empty
                // string, is overwritten in the registry with "MBs" and used as the unit.
                if (smartScanCleanUnit == null || (smartScanCleanUnit.ToString() != "MBs" && smartScanCleanUnit.ToString() != "GBs"))
                {
                    _registerKey.SetValue("SmartScanCleanUnit", "MBs");
                    smartScanCleanUnit = "MBs";
                }
                SmartScanCleanUnit = smartScanCleanUnit.ToString();

                var smartScanCleanEnabled = _registerKey.GetValue("IsSmartScanCleanEnabled", 0);
                IsSmartScanCleanEnabled = smartScanCleanEnabled.ToString() == "1";

                int _fileDeleteOption = 0;
                _ = int.TryParse(_registerKey.GetValue("FileDeleteOption", 0).ToString(), out _fileDeleteOption);
                // FileDeleteOption keeps the ShredType from FromSaved. SaveFreeVersionSettings
                // writes its int value back.
                FileDeleteOption = ShredTypes.FromSaved(_fileDeleteOption);

                var monitoringAction = 0;
                _ = int.TryParse(_registerKey.GetValue("MonitoringAction", 0).ToString(), out monitoringAction);
                // The number is cast straight into MonitoringAction, so a number with no matching
                // member is kept as an undefined enum value.
                MonitoringAction = (MonitoringAction)monitoringAction;

                var isRightClickUninstallEnabled = _registerKey.GetValue("IsRightClickUninstallEnabled", 1);
                IsRightClickUninstallEnabled = isRightClickUninstallEnabled.ToString() == "1";

                // These three flags default to enabled when absent, but unlike the popups above
                // they are not seeded into the registry.
                var newServicePopupEnabled = _registerKey.GetValue("NewServicePopupEnabled", 1);
                NewServicePopupEnabled = newServicePopupEnabled.ToString() == "1";

                var isTuneupNotificationEnabled = _registerKey.GetValue("IsTuneupNotificationEnabled", 1);
                IsTuneupNotificationEnabled = isTuneupNotificationEnabled.ToString() == "1";

                // CID and UID are null when they are absent or not stored as strings.
                CID = _registerKey.GetValue("CID", null) as string;
                UID = _registerKey.GetValue("UID", null) as string;

                _registerKey.Dispose();
            }
        }

        /// <summary>
        /// Runs a start-up registry step. A failure is written to the log as a warning and skipped rather
        /// than raised, so the constructor never decides whether the application starts.
        /// </summary>
        private static void TryRegistry(ILog logger, string what, System.Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The logging call has its own try, so a failing logger can't turn a skipped step
                // into an exception. The null-conditional covers a null logger.
                try
                {
                    logger?.Warn($"[ApplicationSettings] {what} skipped: {ex.GetType().Name}: {ex.Message}");
                }
                catch (Exception)
                {
                }
            }
        }

        #region General settings
        /// <summary>
        /// These flags are loaded in the constructor and written by Save and, except for the two
        /// repair flags, by SaveFreeVersionSettings.
        /// </summary>
        public bool EnableScanNotifications { get; set; }
        public bool IsAutoRunOnStartup { get; set; }
        public bool DisableUpdateNotifications { get; set; }
        public bool DisableScanNotifications { get; set; }
        public bool IsCloseAfterRepair { get; set; }
        public bool IsAutoRepairAfterScan { get; set; }
        #endregion

        #region Scheduler Settings

        /// <summary>
        /// Scheduler values use the registry names read in the constructor and written by
        /// SaveSchedulerSettings. Hours, minutes and AM/PM are kept as strings.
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
        public bool IsTuneupSchedulingEnabled { get; set; }
        public int AutoTuneupAction { get; set; }
        public DateTime AutoTuneupStartDate { get; set; }
        public int AutoTuneupDaysInterval { get; set; }
        public string ScheduledTuneupHour { get; set; }
        public string ScheduledTuneupMinute { get; set; }
        public string ScheduledTuneupAMPM { get; set; }
        public bool AutoTuneupWhenIdle { get; set; }
        public int AutoTuneupMissedTaskAction { get; set; }
        /// <summary>
        /// The constructor always sets this to false; SaveSchedulerSettings writes it under the
        /// name IsShredSchedulingEnabled.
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
        /// <summary>
        /// This is loaded by the constructor and written as its int value by SaveSchedulerSettings.
        /// </summary>
        public MonitoringAction MonitoringAction { get; set; }
        #endregion

        #region Ignore List

        /// <summary>
        /// IgnoredRegistryKeys and IgnoredRegistryValues start empty and are not read or written by
        /// this class. Only IgnoredKeys round-trips, through the IgnoreKeys subkey.
        /// </summary>
        public List<string> IgnoredRegistryKeys { get; set; }
        public List<string> IgnoredRegistryValues { get; set; }
        public List<string> IgnoredKeys { get; set; }

        /// <summary>
        /// The path is resolved from IgnoreMatcher.DefaultFile on each access, and LoadIgnoredItems
        /// reads it.
        /// </summary>
        private static string _ignoredItemsFilename => IgnoreMatcher.DefaultFile;
        #endregion

        #region Update Settings

        public bool IsAutoUpdateEnabled { get; set; }
        /// <summary>
        /// This is saved as its int value and read back through the switch in the constructor.
        /// </summary>
        public IntervalOptions ScheduledUpdateType { get; set; }
        /// <summary>
        /// This is written only when ScheduledUpdateType is Weekly, so after loading it may hold a
        /// day chosen for an earlier weekly schedule.
        /// </summary>
        public DaysOfTheWeek ScheduledUpdateDayOfWeek { get; set; }
        public string SelectedUpdateHour { get; set; }
        public string SelectedUpdateMinute { get; set; }
        public string SelectedUpdateAMPM { get; set; }
        public bool IsCheckForUpdatesOnStartup { get; set; }
        public bool IsUpdateNotificationEnabled { get; set; }
        public bool IsSpywareDatabaseAutoUpdate { get; set; }

        #endregion

        #region Misc Settings

        public bool IsSilentBugReportingEnabled { get; set; }
        public bool IsRightClickShredderEnabled { get; set; }
        public bool IsSubscriptionExpiredNotificationEnabled { get; set; }
        public bool IsUninsatllAppPopupEnabled { get; set; }
        public bool IsRightClickUninstallEnabled { get; set; }
        public bool NewServicePopupEnabled { get; set; }
        public bool IsUninsatllAppCleanedPopupEnabled { get; set; }
        public bool IsSmartScanPopupEnabled { get; set; }
        public bool IsSmartScanCleanEnabled { get; set; }
        /// <summary>
        /// SmartScanCleanSize and SmartScanCleanUnit are checked only when loading.
        /// SaveSchedulerSettings writes whatever values they hold at that moment.
        /// </summary>
        public double SmartScanCleanSize { get; set; }
        public string SmartScanCleanUnit { get; set; }
        public ShredType FileDeleteOption { get; set; }

        public bool IsTuneupNotificationEnabled { get; set; }

        #endregion

        #region StartupId Key

        /// <summary>
        /// The private setter means only the constructor sets this, from the registry. None of the
        /// save methods writes it.
        /// </summary>
        public string CID { get; private set; }

        #endregion

        #region User Info

        /// <summary>
        /// Only SaveFreeVersionSettings writes this back to the registry.
        /// </summary>
        public string UID { get; set; }

        #endregion



        #region External Functions
        /// <summary>
        /// Writes the general flags, the ignore list and the popup flags as "1"/"0" strings;
        /// scheduling and update values are left to SaveSchedulerSettings. Any exception after the
        /// key opens stops the remaining writes silently, so a failure part-way leaves some values
        /// old and some new. The work is synchronous, so the returned task is already complete.
        /// </summary>
        public Task Save()
        {
            RegistryRepairUtils repairUtils = new RegistryRepairUtils(_logger);
            Microsoft.Win32.RegistryKey _registerKey = repairUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);

            if (_registerKey != null)
            {
                try
                {
                    _registerKey.SetValue("EnableScanNotifications", EnableScanNotifications ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("AutoRunOnStartup", IsAutoRunOnStartup ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("DisableScanNotifications", DisableScanNotifications ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("DisableUpdateNotifications", DisableUpdateNotifications ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("CloseAfterRepair", IsCloseAfterRepair ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("AutoRepair", IsAutoRepairAfterScan ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("IsSilentBugReportingEnabled", IsSilentBugReportingEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("IsRightClickUninstallEnabled", IsRightClickUninstallEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("IsRightClickShredderEnabled", IsRightClickShredderEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("NewServicePopupEnabled", NewServicePopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    // Saves ignore keys for malware items
                    try
                    {
                        // The subkey is deleted and recreated so that items no longer in
                        // IgnoredKeys don't survive. When the subkey is missing, the delete throws
                        // and the exception is ignored.
                        _registerKey.DeleteSubKeyTree("IgnoreKeys");
                    }
                    catch (Exception)
                    {
                        //no key found nothing to worry about
                    }
                    _registerKey.CreateSubKey("IgnoreKeys")?.Dispose();

                    // The key returned by CreateSubKey is not used; the subkey is reopened
                    // writable here, and if that returns null no items are written.
                    var ignoreKeysKey = _registerKey.OpenSubKey("IgnoreKeys", true);

                    // The counter advances even for empty entries, so items "a", "", "b" are saved
                    // under the names 0 and 2. The constructor reads only the data, so gaps in the
                    // names don't matter.
                    int eachIgnoreCounter = 0;
                    if (ignoreKeysKey != null)
                    {
                        foreach (var ignoreKey in IgnoredKeys)
                        {
                            // A failure on one item is swallowed so that the remaining items are
                            // still written. A null entry throws on ToString and is skipped this
                            // way without advancing the counter.
                            try
                            {
                                if (ignoreKey.ToString() != "")
                                {
                                    ignoreKeysKey.SetValue(eachIgnoreCounter.ToString(), ignoreKey, Microsoft.Win32.RegistryValueKind.String);
                                }
                                eachIgnoreCounter++;
                            }
                            catch (Exception)
                            {
                                //no key found nothing to worry about
                            }
                        }
                        ignoreKeysKey.Dispose();
                    }

                    _registerKey.SetValue("EnableNotifyUpdates", IsUpdateNotificationEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("IsSubscriptionExpiredNotificationEnabled", IsSubscriptionExpiredNotificationEnabled ? "1" : "0",
                                   Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("IsUninsatllAppPopupEnabled", IsUninsatllAppPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("IsUninsatllAppCleanedPopupEnabled", IsUninsatllAppCleanedPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("IsSmartScanPopupEnabled", IsSmartScanPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                }
                catch (Exception)
                {
                    //no key found nothing to worry about
                }
                _registerKey.Dispose();
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// Writes the subset of settings the free edition uses, including FileDeleteOption as its
        /// number and UID. UID is written last; a null UID makes SetValue throw, and the catch
        /// swallows that after every other value has already been saved.
        /// </summary>
        public Task SaveFreeVersionSettings()
        {
            RegistryRepairUtils repairUtils = new RegistryRepairUtils(_logger);
            Microsoft.Win32.RegistryKey _registerKey = repairUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);

            if (_registerKey != null)
            {
                try
                {
                    _registerKey.SetValue("EnableScanNotifications", EnableScanNotifications ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("AutoRunOnStartup", IsAutoRunOnStartup ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("DisableScanNotifications", DisableScanNotifications ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("DisableUpdateNotifications", DisableUpdateNotifications ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("IsSilentBugReportingEnabled", IsSilentBugReportingEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("IsRightClickShredderEnabled", IsRightClickShredderEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    // The enum's numeric value is stored as a string, and the constructor reads it
                    // back through int.TryParse and ShredTypes.FromSaved.
                    _registerKey.SetValue("FileDeleteOption", (int)FileDeleteOption, Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("IsUninsatllAppPopupEnabled", IsUninsatllAppPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("IsUninsatllAppCleanedPopupEnabled", IsUninsatllAppCleanedPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("IsSmartScanPopupEnabled", IsSmartScanPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("IsRightClickUninstallEnabled", IsRightClickUninstallEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("EnableAutoUpdate", IsAutoUpdateEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("NewServicePopupEnabled", NewServicePopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                    _registerKey.SetValue("IsTuneupNotificationEnabled", IsTuneupNotificationEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                    _registerKey.SetValue("UID", UID, Microsoft.Win32.RegistryValueKind.String);
                }
                catch (Exception)
                {
                    //no key found nothing to worry about
                }
                _registerKey.Dispose();
            }
            // The returned task only sleeps half a second on the thread pool. The registry writes
            // are already done when it starts, so awaiting it adds a delay and nothing else.
            return Task.Run(() =>
            {
                Thread.Sleep(500);
            });
        }

        /// <summary>
        /// Writes the scan, tune-up, update, shred and smart-scan settings. This method has no
        /// try/catch, so a registry failure or a null string property such as SelectedDrive throws
        /// straight from the call, before the task is created, and any values not yet written keep
        /// their old contents.
        /// </summary>
        public Task SaveSchedulerSettings()
        {
            RegistryRepairUtils repairUtils = new RegistryRepairUtils(_logger);
            Microsoft.Win32.RegistryKey _registerKey = repairUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);

            if (_registerKey != null)
            {
                _registerKey.SetValue("EnableScheduling", IsScanSchedulingEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoScanAction", AutoScanAction, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoScanDaysInterval", AutoScanDaysInterval, Microsoft.Win32.RegistryValueKind.String);
                // Ticks are written as a decimal string, and the constructor turns them back into
                // a DateTime with ParseTicks.
                _registerKey.SetValue("AutoScanStartDate", AutoScanStartDate.Ticks, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduleHour", AutoScanTimeHour, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduleMinute", AutoScanTimeMinute, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduleAMPM", AutoScanTimeAMPM, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoScanWhenIdle", AutoScanWhenIdle ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoScanMissedTaskAction", AutoScanMissedTaskAction, Microsoft.Win32.RegistryValueKind.String);


                _registerKey.SetValue("IsTuneupSchedulingEnabled", IsTuneupSchedulingEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoTuneupAction", AutoTuneupAction, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoTuneupDaysInterval", AutoTuneupDaysInterval, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoTuneupStartDate", AutoTuneupStartDate.Ticks, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduledTuneupHour", ScheduledTuneupHour, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduledTuneupMinute", ScheduledTuneupMinute, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduledTuneupAMPM", ScheduledTuneupAMPM, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoTuneupWhenIdle", AutoTuneupWhenIdle ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoTuneupMissedTaskAction", AutoTuneupMissedTaskAction, Microsoft.Win32.RegistryValueKind.String);


                _registerKey.SetValue("EnableAutoUpdate", IsAutoUpdateEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduledUpdateHour", SelectedUpdateHour, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduledUpdateMinute", SelectedUpdateMinute, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ScheduledUpdateMeridiem", SelectedUpdateAMPM, Microsoft.Win32.RegistryValueKind.String);
                // The enum's int value is written, and the constructor's switch maps 0, 1 and 2
                // back. Any other number loads as Daily.
                _registerKey.SetValue("ScheduledUpdateType", (int)ScheduledUpdateType, Microsoft.Win32.RegistryValueKind.String);

                // The day of the week is written only for Weekly schedules, so switching to Daily
                // or Monthly leaves the last weekly day in the registry.
                if (ScheduledUpdateType == IntervalOptions.Weekly)
                {
                    _registerKey.SetValue("ScheduledUpdateDayOfWeek", (int)ScheduledUpdateDayOfWeek, Microsoft.Win32.RegistryValueKind.String);
                }


                // The constructor doesn't read this value back, because it sets
                // IsShredSchedulingEnabled to false on every load.
                _registerKey.SetValue("IsShredSchedulingEnabled", IsShredSchedulingEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("SelectedDrive", SelectedDrive, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("ShredOperationType", ShredOperationType, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("DriveShredOption", DriveShredOption, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoShredStartDate", AutoShredStartDate.Ticks, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("SelectedShredHour", SelectedShredHour, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("SelectedShredMinute", SelectedShredMinute, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("SelectedShredAMPM", SelectedShredAMPM, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoShredDaysInterval", AutoShredDaysInterval, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoShredWhenIdle", AutoShredWhenIdle ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("AutoShredMissedTaskAction", AutoShredMissedTaskAction, Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("MonitoringAction", (int)MonitoringAction, Microsoft.Win32.RegistryValueKind.String);

                //Silent updates of spyware db
                _registerKey.SetValue("IsSpywareDatabaseAutoUpdate", IsSpywareDatabaseAutoUpdate ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                //Misc Settings
                _registerKey.SetValue("EnableCheckUpdatesOnStartup", IsCheckForUpdatesOnStartup ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);

                _registerKey.SetValue("IsUninsatllAppPopupEnabled", IsUninsatllAppPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("IsUninsatllAppCleanedPopupEnabled", IsUninsatllAppCleanedPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("IsSmartScanPopupEnabled", IsSmartScanPopupEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("IsSmartScanCleanEnabled", IsSmartScanCleanEnabled ? "1" : "0", Microsoft.Win32.RegistryValueKind.String);
                // The size is written with the current culture's ToString, and the constructor
                // reads it with double.TryParse, which also uses the current culture.
                _registerKey.SetValue("SmartScanCleanSize", SmartScanCleanSize.ToString(), Microsoft.Win32.RegistryValueKind.String);
                _registerKey.SetValue("SmartScanCleanUnit", SmartScanCleanUnit.ToString(), Microsoft.Win32.RegistryValueKind.String);
                _registerKey.Dispose();
            }

            // As in SaveFreeVersionSettings, the task is only a half-second delay after the
            // synchronous writes above.
            return Task.Run(() =>
            {
                Thread.Sleep(500);
            });
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Returns each line of the ignore file as one entry. A missing file or a read error gives
        /// an empty list, never null.
        /// </summary>
        private List<string> LoadIgnoredItems()
        {
            //Load threat filter info
            if (File.Exists(_ignoredItemsFilename))
            {
                try
                {
                    var items = File.ReadAllLines(_ignoredItemsFilename);
                    return items.ToList();
                }
                catch (Exception) { }
            }

            //Unable to load, return blank list
            return new List<string>();
        }

        #endregion
    }
}
