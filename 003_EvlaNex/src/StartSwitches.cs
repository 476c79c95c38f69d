/*
 * The command line of the popup program: the popup that its switch names (the service's
 * --appuninstalled and --serviceinstalled, the scheduled tasks' reminder switches), and the new
 * services that the service hands over as --services <Base64 of the UTF-8 JSON list>.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Services.Models.AdvancedTools.HardwareMonitor;

namespace EvlaNex
{
    internal enum Popup
    {
        None,
        AppUninstalled,
        ServiceInstalled,
        AutoScanReminder,
        SubscriptionExpired,
        UnregisteredProduct,
        FreeScanResults,
        FreeWeeklyScan,
        SmartScanResult,
        UpdateFreeVersion,
        OneTimeOffer,
    }

    internal static class StartSwitches
    {
        /// <summary>
        /// Switch -> popup. Switches compare with case, as the task rules in AdminPolicy compare
        /// their tokens.
        /// </summary>
        private static readonly Dictionary<string, Popup> Popups = new Dictionary<string, Popup>(StringComparer.Ordinal)
        {
            { "--appuninstalled", Popup.AppUninstalled },
            { "--serviceinstalled", Popup.ServiceInstalled },
            { "--autoscanreminder", Popup.AutoScanReminder },
            { "--showexpiredreminder", Popup.SubscriptionExpired },
            { "--showregisterreminder", Popup.UnregisteredProduct },
            { "--showfreescanreminder", Popup.FreeScanResults },
            { "--showfreeweeklyscanreminder", Popup.FreeWeeklyScan },
            { "--smartscan", Popup.SmartScanResult },
            { "--autoupdate", Popup.UpdateFreeVersion },
            { "--fouroffers", Popup.OneTimeOffer },
        };

        /// <summary>
        /// The popup that the first known switch names; None when there is none. Arguments before it
        /// are skipped: the service's unquoted program path arrives split at its spaces.
        /// </summary>
        public static Popup Parse(string[] args)
        {
            Popup popup;
            foreach (var arg in args ?? new string[0])
                if (Popups.TryGetValue(arg, out popup)) return popup;
            return Popup.None;
        }

        /// <summary>
        /// The services given after --services, in order; null when the switch or its value is
        /// missing or the value is not Base64 of a JSON list.
        /// </summary>
        public static List<WindowsService> NewServices(string[] args)
        {
            var at = Array.IndexOf(args ?? new string[0], "--services");
            if (at < 0 || at + 1 >= args.Length) return null;
            try
            {
                return JsonConvert.DeserializeObject<List<WindowsService>>(Encoding.UTF8.GetString(Convert.FromBase64String(args[at + 1])));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
