/*
 * How monitoring responds: notify the user or act automatically.
 */
namespace Services.Settings
{
    public enum MonitoringAction { Notification, Automatic }
}
