/*
 * Lets the app ask the service to re-check the licence, either through an injected Sender or
 * through the admin channel on a background task. NoteLicenseCheck turns each licence result into
 * an expiry request when the account has just lost pro, keeping the previous result in _lastPro
 * across calls.
 */
using System;
using System.Threading.Tasks;
using Services.Reporsitories;
using Services.Utils;

namespace Services.Blocker
{
    // The app asks the service to re-check the licence when a key is activated,
    // removed or expires.
    public static class ServiceLicenseRecheck
    {
        public const string Activation = "activation";
        public const string Removal = "removal";
        public const string Expiry = "expiry";

        // When set, requests go here instead of the admin channel.
        public static Action<string> Sender;

        public static readonly string[] Reasons = { Activation, Removal, Expiry };

        /// <summary>
        /// -1 until the first licence result, then 1 for pro and 0 otherwise.
        /// </summary>
        private static int _lastPro = -1;

        public static void Request(string reason)
        {
            try
            {
                // Inside the service there is nothing to ask, so it returns; a redirected licence
                // store or an unknown reason also sends nothing.
                if (Services.Admin.AdminChannel.InService) return;
                if (DevOverrides.LicenseStorageRedirected) return;
                if (Array.IndexOf(Reasons, reason) < 0) return;

                var sender = Sender;
                if (sender != null)
                {
                    sender(reason);
                    return;
                }

                Task.Run(() =>
                {
                    try
                    {
                        // For an activation, the app user folders are merged before the service is
                        // asked.
                        if (reason == Activation) Services.Ransomware.RansomwareShield.MergeAppUserFolders();
                        var response = Services.Admin.AdminChannel.Send(
                            new Services.Admin.AdminRequest { Command = "RecheckLicense", Name = reason });
                        RegistryUtils.GetLogger()?.Info("[License] asked the service to re-check the license (" + reason + "): "
                            + (response == null ? "service not reachable" : response.Code));
                    }
                    catch { }
                });
            }
            catch { }
        }

        // An account that stops being pro, or a first check that finds it expired,
        // asks for an expiry re-check.
        public static void NoteLicenseCheck(bool pro, bool expired)
        {
            var now = pro ? 1 : 0;
            var previous = System.Threading.Interlocked.Exchange(ref _lastPro, now);
            // Example: false then false sends nothing; true then false sends Expiry; a very first
            // result with expired set sends Expiry whatever pro says.
            if ((previous == 1 && now == 0) || (previous == -1 && expired))
                Request(Expiry);
        }

        public static void ResetForTests()
        {
            _lastPro = -1;
            Sender = null;
        }
    }
}
