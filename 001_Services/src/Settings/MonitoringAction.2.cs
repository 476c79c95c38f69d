/*
 * Chooses whether monitoring only notifies or acts automatically.
 */
namespace Services.Settings
{
    public enum MonitoringAction 
    {
        Notification,
        Automatic
    }
}
