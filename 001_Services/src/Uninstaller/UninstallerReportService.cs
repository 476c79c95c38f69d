/*
 * Posts the list of installed apps to a remote API once per user, tracking whether it went through
 * with a "1"/"0" string flag under a current-user registry key. ShoudSendUninstallerReport reads
 * the flag: a missing flag is first written as "0" and reported as needing a send.
 * SendUninstallerReport then waits ten seconds on the thread pool, serializes the apps from
 * IUninstallerService to JSON and posts them. It sets the flag to "1" only when the call succeeds,
 * so a failed send is tried again on a later check.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using Services.Utils;

namespace Services.Uninstaller
{
    public class UninstallerReportService : IUninstallerReportService
    {
        private ILog _logger;
        private IUninstallerService _uninstallerService;

        public UninstallerReportService(IUninstallerService uninstallerService, ILog logger)
        {
            _logger = logger;
            _uninstallerService = uninstallerService;
        }

        public Task SendUninstallerReport()
        {
            return Task.Run(async () =>
            {
                await Task.Delay(10000);

                var report = _uninstallerService.GetInstalledApps();
                string json = JsonConvert.SerializeObject(report);
                var response = RestUtil.CallApi(Constants.BELVAREX_API, Constants.BELVAREX_STORE_INSTALLED_APPS, Method.POST, null, null, null, json);
                // Failures leave the flag as it was, so the next ShoudSendUninstallerReport call
                // still returns true.
                if (response.IsSuccessful)
                {
                    SetReportSent("AppsReportSent", true);
                }
            });
        }

        public bool ShoudSendUninstallerReport()
        {
            var isSent = GetReportSent("AppsReportSent");
            if (!isSent.HasValue)
            {
                // Seeds the value as "0" so the flag exists from the first check on.
                SetReportSent("AppsReportSent", false);
                return true;
            }
            return !isSent.Value;
        }

        private bool? GetReportSent(string keyName)
        {
            try
            {
                var regUtils = new RegistryRepairUtils(_logger);
                var subkey = regUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", false);
                if (subkey == null) return null;

                var val = subkey.GetValue(keyName);
                if (val == null) return null;

                // Any stored text containing "1" counts as sent; "0" reads as false.
                return val.ToString().Contains("1");
            }
            catch (Exception)
            {
                // Read errors count as a missing flag, so ShoudSendUninstallerReport asks for a
                // send.
                return null;
            }
        }

        private void SetReportSent(string keyName, bool val)
        {
            try
            {
                var regUtils = new RegistryRepairUtils(_logger);
                var subkey = regUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\SpyZooka", true);

                // If the key can't be opened, nothing is written, and write errors are swallowed.
                if (subkey != null)
                    subkey.SetValue(keyName, val ? "1" : "0", RegistryValueKind.String);
            }
            catch (Exception)
            {
            }
        }
    }
}
