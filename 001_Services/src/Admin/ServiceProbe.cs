/*
 * Answers three questions about one named service: whether the service control manager knows it
 * and in what state, its registry Start value, and its stored launch command. Status goes through
 * ServiceController, while the other two read the service's key under HKLM directly. All three
 * report an absent service as null rather than as an error.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Services.Admin
{
    /// <summary>
    /// Reads what the installed service says about itself: that it exists, whether it runs,
    /// how it starts and the command it launches.
    ///
    /// The service's ImagePath is REG_EXPAND_SZ, so it is read without expanding
    /// environment variables: it is compared as the service control manager stores it.
    /// </summary>
    public class ServiceProbe : IServiceProbe
    {
        /// <summary>
        /// Settable, so the probe can look at a differently named service; every call opens the
        /// controller or key afresh under the current name.
        /// </summary>
        public string ServiceName { get; set; } = ServiceSelfConfig.ServiceName;

        /// <returns>The SCM state, or null when there is no such service.</returns>
        public string Status()
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                    return sc.Status.ToString();
            }
            catch (InvalidOperationException ex) when (
                (ex.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1060)
            {
                // Only native error 1060 becomes null; any other failure to query the service is
                // thrown to the caller.
                return null;
            }
        }

        private RegistryKey Key() =>
            Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + ServiceName, writable: false);

        /// <returns>2 automatic, 3 manual, 4 disabled; null when there is no such service.</returns>
        public int? StartType()
        {
            using (var k = Key())
                return k?.GetValue("Start") is int v ? v : (int?)null;
        }

        /// <returns>The command the SCM launches, unexpanded.</returns>
        public string ImagePath()
        {
            using (var k = Key())
                return k?.GetValue("ImagePath", null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }
    }
}
