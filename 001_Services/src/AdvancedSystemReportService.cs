/*
 * Rates the entries of the advanced system report. IsSetting names the entry types that are
 * settings (Internet Explorer options and zones, policies, INI switches) rather than programs;
 * those are rated as a Setting and have no file. RateSystemItem picks the right rating for every
 * other type: the start page and search URLs by their host, system.ini and Winlogon entries by the
 * shell rule, and everything else by the file its data launches.
 */
using Services.Definitions;
using Services.TrustRating;

namespace Services
{
    public class AdvancedSystemReportService
    {
        /// <summary>
        /// True for entry types that hold a setting rather than name a program: nothing to rate
        /// as a file and no file to show.
        /// </summary>
        public static bool IsSetting(SystemItemType type)
        {
            switch (type)
            {
                case SystemItemType.TCPIPParameters:
                case SystemItemType.ControlIniSetting:
                case SystemItemType.IERestrictionItems:
                case SystemItemType.DisabledRegistryTools:
                case SystemItemType.OptionsGroupItem:
                case SystemItemType.DefaultURLPrefix:
                case SystemItemType.IEWebSetting:
                case SystemItemType.IETrustedDomain:
                case SystemItemType.IETrustedZone:
                case SystemItemType.IEDefaultProtocols:
                case SystemItemType.IEStyleSheet:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The trust rating of one report entry; null for a null entry. Never throws: a rating that
        /// fails comes back Unknown from the rating service itself.
        /// </summary>
        public static TrustResult RateSystemItem(SystemItem item)
        {
            if (item == null) return null;
            if (IsSetting(item.Type)) return new TrustResult { Level = TrustLevel.Setting, Publisher = "Setting" };
            var data = string.IsNullOrWhiteSpace(item.Content) || item.Content == "N/A" ? null : item.Content;
            switch (item.Type)
            {
                // Internet Explorer's start and search pages: a URL, rated by its host.
                case SystemItemType.IEConfigItem:
                    return TrustRatingService.RateUrl(data ?? item.Value);
                // system.ini's Shell= line: the item's value is the shell itself.
                case SystemItemType.SystemInIShell:
                    return TrustRatingService.RateSystemIni("Shell", item.Value);
                // Winlogon and the INI hooks: the value name says which rule applies.
                case SystemItemType.WinLogon:
                case SystemItemType.WinLogonUserInitItems:
                case SystemItemType.REGSystemIni:
                case SystemItemType.REGWinIni:
                case SystemItemType.WinIniRun:
                case SystemItemType.WinIniLoad:
                    return TrustRatingService.RateSystemIni(item.Value, data ?? item.Value);
            }
            // A resolved program wins; otherwise the data is read as a command line.
            if (!string.IsNullOrEmpty(item.ExePath)) return TrustRatingService.GetTrustRating(item.ExePath);
            return TrustRatingService.RateCommandLine(data ?? item.Value ?? item.Path);
        }
    }
}
