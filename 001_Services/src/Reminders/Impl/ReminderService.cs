/*
 * The reminders and first-run settings behind IReminderService. Each reminder is one of the
 * scheduled tasks that AdminPolicy.Tasks names (made by the admin service, which runs the popup
 * program with the task's switch): a member switches it on or off, where it takes one moves its
 * triggers, and keeps the matching flag among the user's settings (HKEY_CURRENT_USER\Software\
 * SpyZooka, which ApplicationSettings reads). A task the scheduler refuses is logged, not thrown.
 */
using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Services.Admin;
using Services.Definitions;
using Services.Interfaces;
using Services.Utils;

namespace Services.Reminders.Impl
{
    public class ReminderService : IReminderService
    {
        public const string RegistrationReminderTask = "SpyZooka Registration Reminder";
        public const string ExpiredReminderTask = "SpyZooka Subscription Expired Reminder";
        public const string FreeScanReminderTask = "SpyZooka Free Scan Reminder";
        public const string FreeWeeklyScanReminderTask = "SpyZooka Performance Optimizer";
        public const string OneTimeOfferTask = "SpyZooka Special Offer";
        public const string AutoUpdateTask = "SpyZooka Update";
        public const string TuneupAnalyzeTask = "SpyZooka AutoRegistryTuneup";

        private readonly ILog _logger;

        public ReminderService(ILog logger)
        {
            _logger = logger;
        }

        public void DisableUnregisteredProductReminder()
        {
            SetTask(RegistrationReminderTask, false);
        }

        /// <summary>
        /// A valid licence turns the registration, expiry and free-version reminders off; an
        /// expired one turns the expiry reminder on; no licence turns the registration reminder
        /// on. Any other answer (no server reached) leaves them as they are.
        /// </summary>
        public void UpdateRemindersByProductRegistrationStatus()
        {
            var status = new SubscriptionUtils().getRegistrationStatus("");
            if (status == RegistrationResponseTypes.VALID_CODE)
            {
                SetTask(RegistrationReminderTask, false);
                SetTask(ExpiredReminderTask, false);
                EnableFreeScanReminder(false);
                SetFreeWeeklyScanReminder(false);
                DisableOneTimeOfferReminder();
            }
            else if (status == RegistrationResponseTypes.LICENSE_EXPIRED)
            {
                SetTask(RegistrationReminderTask, false);
                SetTask(ExpiredReminderTask, true);
            }
            else if (status == RegistrationResponseTypes.NO_LICENSE_PROVIDED)
            {
                SetTask(RegistrationReminderTask, true);
                SetTask(ExpiredReminderTask, false);
            }
        }

        /// <summary>Every task by which the popup program shows a reminder (its --show... switches).</summary>
        public void DisablePopupReminders()
        {
            var names = AdminPolicy.Tasks
                .Where(t => t.Exe == AdminPolicy.UpdaterExe && t.Tokens.Any(s => s.StartsWith("--show", StringComparison.Ordinal)))
                .Select(t => t.Name).Distinct();
            foreach (var name in names) SetTask(name, false);
        }

        public bool IsFirstRun()
        {
            return RegistryUtils.GetRegistrySettingValue("IsFirstRun", true);
        }

        public void SetFirstRun(bool status)
        {
            RegistryUtils.SetRegistrySettingValue("IsFirstRun", status);
        }

        public void EnableFreeScanReminder(bool status)
        {
            SetTask(FreeScanReminderTask, status);
        }

        public void SetFreeWeeklyScanReminder(bool status)
        {
            SetTask(FreeWeeklyScanReminderTask, status);
        }

        public bool IsPopupADisabled()
        {
            return RegistryUtils.GetRegistrySettingValue("IsPopupADisabled", false);
        }

        public void DisablePopupA(bool status)
        {
            RegistryUtils.SetRegistrySettingValue("IsPopupADisabled", status);
        }

        /// <summary>The program update runs by its task; with startAfter48Hours its first run is two days away.</summary>
        public void EnableAutoUpdate(bool startAfter48Hours)
        {
            RegistryUtils.SetRegistrySettingValue("EnableAutoUpdate", true);
            SetTask(AutoUpdateTask, true, startAfter48Hours ? def => StartAt(def, DateTime.Now.AddHours(48)) : (Action<TaskDefinition>)null);
        }

        public void DisableAutoUpdate()
        {
            RegistryUtils.SetRegistrySettingValue("EnableAutoUpdate", false);
            SetTask(AutoUpdateTask, false);
        }

        public void DisableOneTimeOfferReminder()
        {
            SetTask(OneTimeOfferTask, false);
        }

        /// <summary>The tune-up analysis reminder comes every days days (at least one).</summary>
        public void EnableTunupAnalyzeReminder(int days)
        {
            days = Math.Max(1, days);
            RegistryUtils.SetRegistrySettingValue("IsTuneupSchedulingEnabled", true);
            RegistryUtils.SetRegistrySettingValue("AutoTuneupDaysInterval", days.ToString());
            SetTask(TuneupAnalyzeTask, true, def =>
            {
                foreach (var daily in def.Triggers.OfType<DailyTrigger>()) daily.DaysInterval = (short)Math.Min(days, short.MaxValue);
            });
        }

        public void DisableTunupAnalyzeReminder()
        {
            RegistryUtils.SetRegistrySettingValue("IsTuneupSchedulingEnabled", false);
            SetTask(TuneupAnalyzeTask, false);
        }

        public void SetInstalledVersion()
        {
            RegistryUtils.SetRegistrySettingValue("InstalledVersion", Constants.AppVersion);
        }

        public string GetInstalledVersion()
        {
            return RegistryUtils.GetRegistryKeyValue<string>("InstalledVersion", true);
        }

        private static void StartAt(TaskDefinition def, DateTime start)
        {
            foreach (var trigger in def.Triggers) trigger.StartBoundary = start;
        }

        /// <summary>
        /// Switches the task of that name in the scheduler's root folder on or off, applying change
        /// to its definition first when one is given.
        /// </summary>
        private void SetTask(string name, bool on, Action<TaskDefinition> change = null)
        {
            try
            {
                using (var ts = new TaskService())
                using (var task = ts.GetTask("\\" + name))
                {
                    if (task == null)
                    {
                        _logger?.Warn($"[Reminders] no task {name}");
                        return;
                    }
                    if (change != null)
                    {
                        change(task.Definition);
                        task.RegisterChanges();
                    }
                    task.Enabled = on;
                }
            }
            catch (Exception e)
            {
                _logger?.Error($"[Reminders] {name} {(on ? "on" : "off")}: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}
