/*
 * The Windows services that the advanced system report lists, read from the service database in the
 * registry (HKLM\SYSTEM\CurrentControlSet\Services): every Win32 service (own or shared process)
 * whose start type is not Disabled. Each becomes a WindowsService SystemItem whose Key is the
 * service name, Value its display name and Content its command line. Uninstall stops a service and
 * deletes it through the Service Control Manager.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;

namespace Services
{
    public class WindowsServicesUtils
    {
        private const string ServicesKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services";
        private const int SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const int SERVICE_WIN32_SHARE_PROCESS = 0x20;
        private const int SERVICE_DISABLED = 4;
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint DELETE = 0x10000;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string db, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr svc);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr h);

        private readonly ILog _logger;

        public WindowsServicesUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The enabled Win32 services, in the order of the service database. Drivers, disabled
        /// services and entries without a Type are left out; a missing database gives none.
        /// </summary>
        public List<SystemItem> getEnabledWindowsServices()
        {
            var items = new List<SystemItem>();
            using (RegistryKey services = new RegistryRepairUtils(_logger).OpenSubKeyByString(ServicesKey, false))
            {
                if (services == null) return items;
                foreach (string name in services.GetSubKeyNames())
                {
                    try
                    {
                        using (RegistryKey service = services.OpenSubKey(name))
                        {
                            int type = Convert.ToInt32(service?.GetValue("Type") ?? 0);
                            int start = Convert.ToInt32(service?.GetValue("Start") ?? SERVICE_DISABLED);
                            if ((type & (SERVICE_WIN32_OWN_PROCESS | SERVICE_WIN32_SHARE_PROCESS)) == 0 || start == SERVICE_DISABLED) continue;
                            string display = service.GetValue("DisplayName") as string;
                            if (string.IsNullOrEmpty(display)) display = name;
                            string command = Convert.ToString(service.GetValue("ImagePath")) ?? "";
                            items.Add(new SystemItem("Service: " + display + " (" + name + ") - " + command, name, display, command, SystemItemType.WindowsService));
                        }
                    }
                    catch (Exception e)
                    {
                        _logger?.Trace("[getEnabledWindowsServices] service=" + name + " exception=" + e.Message);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Stops the service and marks it for deletion. False when the Service Control Manager
        /// refuses or can't be reached; a stop that fails does not keep the delete from being tried.
        /// </summary>
        public bool Uninstall(string serviceKey)
        {
            try
            {
                try
                {
                    using (var controller = new ServiceController(serviceKey))
                    {
                        if (controller.Status != ServiceControllerStatus.Stopped)
                        {
                            controller.Stop();
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger?.Trace("[Uninstall] stop " + serviceKey + " exception=" + e.Message);
                }

                IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (scm == IntPtr.Zero) return false;
                try
                {
                    IntPtr svc = OpenService(scm, serviceKey, DELETE);
                    if (svc == IntPtr.Zero) return false;
                    try { return DeleteService(svc); }
                    finally { CloseServiceHandle(svc); }
                }
                finally { CloseServiceHandle(scm); }
            }
            catch (Exception e)
            {
                _logger?.Error("[Uninstall] service=" + serviceKey + " exception=" + e.Message);
                return false;
            }
        }
    }
}
