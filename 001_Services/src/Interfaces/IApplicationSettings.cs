using System.Threading.Tasks;
using Services.Settings;

namespace Services.Interfaces
{
    /// <summary>
    /// The user's application settings, loaded from HKEY_CURRENT_USER\Software\SpyZooka with their
    /// defaults and written back by the save methods.
    /// </summary>
    public interface IApplicationSettings
    {
        ShredType FileDeleteOption { get; set; }
        MonitoringAction MonitoringAction { get; set; }
        bool NewServicePopupEnabled { get; set; }
        bool IsScanSchedulingEnabled { get; set; }
        int AutoScanDaysInterval { get; set; }

        Task Save();
        Task SaveFreeVersionSettings();
        Task SaveSchedulerSettings();
    }
}
