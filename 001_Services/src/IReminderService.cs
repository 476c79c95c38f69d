/*
 * Declares the contract for reminder and first-run settings: reminders, popups and automatic
 * updates are switched on or off, and the first-run flag and installed version are stored.
 */
namespace Services
{
    public interface IReminderService
    {
        void DisableUnregisteredProductReminder();
        void UpdateRemindersByProductRegistrationStatus();
        void DisablePopupReminders();
        bool IsFirstRun();
        void EnableFreeScanReminder(bool status);
        void SetFreeWeeklyScanReminder(bool status);
        bool IsPopupADisabled();
        void DisablePopupA(bool status);
        void SetFirstRun(bool status);
        void EnableAutoUpdate(bool startAfter48Hours);
        void DisableAutoUpdate();
        void DisableOneTimeOfferReminder();
        void EnableTunupAnalyzeReminder(int days);
        void DisableTunupAnalyzeReminder();
        /// <summary>
        /// Pairs with GetInstalledVersion, which returns the stored value as a string.
        /// </summary>
        void SetInstalledVersion();
        string GetInstalledVersion();
    }
}
