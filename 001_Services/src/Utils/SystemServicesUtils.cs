/*
 * The state of a Windows service by its service name, in the words the service control manager
 * uses (as "sc query" prints them).
 */
using System;
using System.ServiceProcess;

namespace Services.Utils
{
    public static class SystemServicesUtils
    {
        /// <summary>
        /// RUNNING, STOPPED, START_PENDING, STOP_PENDING, CONTINUE_PENDING, PAUSE_PENDING or
        /// PAUSED; NOT_INSTALLED when no service has that name, and UNKNOWN when the state can't
        /// be read.
        /// </summary>
        public static string GetServiceStatus(string serviceName)
        {
            try
            {
                using (var sc = new ServiceController(serviceName))
                {
                    switch (sc.Status)
                    {
                        case ServiceControllerStatus.Running: return "RUNNING";
                        case ServiceControllerStatus.Stopped: return "STOPPED";
                        case ServiceControllerStatus.StartPending: return "START_PENDING";
                        case ServiceControllerStatus.StopPending: return "STOP_PENDING";
                        case ServiceControllerStatus.ContinuePending: return "CONTINUE_PENDING";
                        case ServiceControllerStatus.PausePending: return "PAUSE_PENDING";
                        case ServiceControllerStatus.Paused: return "PAUSED";
                        default: return "UNKNOWN";
                    }
                }
            }
            catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 1060)
            {
                // 1060 = ERROR_SERVICE_DOES_NOT_EXIST.
                return "NOT_INSTALLED";
            }
            catch (Exception)
            {
                return "UNKNOWN";
            }
        }
    }
}
