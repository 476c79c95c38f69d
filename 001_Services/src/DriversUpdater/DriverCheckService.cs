/*
 * Turns Device Manager problem codes into short plain-language phrases and decides which problems
 * are worth reporting. FindProblemDevices asks WMI for devices with a nonzero error code, keeps
 * the fixable ones and builds a DriverProblem for each. Graphics devices get vendor advice instead
 * of an update. NeedsUpdateSearch tells the caller whether a Windows Update search is worth
 * running. MatchUpdates then fills UpdateTitle and UpdateId in place on that same list, so it must
 * run on the list FindProblemDevices returned, after the search has answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Services.Localization;
using Services.Utils;

namespace Services.DriversUpdater
{
    /// <summary>
    /// Reads Device Manager problems, describes each one in plain language and links them to driver updates that Windows
    /// Update offers. Graphics drivers are the exception: a GPU's driver is updated by the graphics card maker's own app, so
    /// those problems carry advice for that app instead.
    /// </summary>
    public static class DriverCheckService
    {
        /// <summary>In plain language, what a Device Manager problem means — for a friend, not for a specialist.</summary>
        public static string Describe(int code)
        {
            // Each phrase is written to follow the device name. Any code not listed falls to the
            // default, so code 99 gives "has a problem (code 99)".
            switch (code)
            {
                case 1:  return "isn't set up correctly";
                case 3:  return "driver may be damaged, or Windows is low on memory";
                case 10: return "can't start";
                case 12: return "can't find enough free resources";
                case 14: return "won't work until you restart your PC";
                case 18: return "drivers need to be reinstalled";
                case 19: return "settings in the registry are damaged";
                case 21: return "is being removed";
                case 22: return "is disabled";
                case 24: return "isn't present or not working properly";
                case 28: return "has no driver installed";
                case 31: return "isn't working properly (driver couldn't load)";
                case 32: return "driver service is disabled";
                case 37: return "driver failed to start";
                case 39: return "driver is damaged or missing";
                case 41: return "driver loaded but can't find the device";
                case 43: return "was stopped because it reported problems";
                case 45: return "isn't connected";
                case 52: return "driver isn't digitally signed";
                default: return "has a problem (code " + code + ")";
            }
        }

        /// <summary>Which problems are worth raising at all — leaves out states that are normal or temporary.</summary>
        public static bool DriverFixable(int code)
        {
            switch (code)
            {
                // Code 0 means no problem. It can still reach here when the WMI value was missing
                // and FindProblemDevices put 0 in its place, so such rows are dropped.
                case 0:  return false;
                case 14: // normal until the user restarts
                case 21: // being removed right now
                case 22: // turned off on purpose
                case 45: // a device that isn't plugged in
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// What to do about a graphics driver, by vendor: these drivers are updated through the manufacturer's own app.
        /// </summary>
        public static string GraphicsAdvice(string manufacturer, string name)
        {
            // Manufacturer and name are joined and lowered so one substring test covers both, and
            // a null part becomes an empty string in the join. The checks run in order and the
            // first match wins, so text containing both "nvidia" and "intel" gets the NVIDIA
            // advice.
            var vendor = (manufacturer + " " + name).ToLowerInvariant();
            if (vendor.Contains("nvidia")) return "Open the NVIDIA app to update this graphics driver.";
            if (vendor.Contains("amd") || vendor.Contains("radeon") || vendor.Contains("advanced micro")) return "Open AMD Software: Adrenalin Edition to update this graphics driver.";
            if (vendor.Contains("intel")) return "Use Intel Driver & Support Assistant to update this graphics driver.";
            return "Update this graphics driver with your graphics card maker's app.";
        }

        /// <summary>Every device in Device Manager reporting a problem we should know about.</summary>
        public static List<DriverProblem> FindProblemDevices(CancellationToken ct = default(CancellationToken))
        {
            var problems = new List<DriverProblem>();

            // The WHERE clause already drops code 0 on the WMI side. Only these five properties
            // are requested, so any new field read from the row must be added to this SELECT too.
            foreach (var row in Wmi.QueryOrThrow(
                @"root\cimv2",
                "SELECT Name, PNPClass, Manufacturer, ConfigManagerErrorCode, HardwareID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0",
                default(TimeSpan?), ct))
            {
                int code;
                // A missing value becomes 0 and is then dropped by DriverFixable. A value that
                // can't be converted skips only this row instead of failing the whole scan.
                try { code = Convert.ToInt32(Wmi.Val(row, "ConfigManagerErrorCode") ?? 0); }
                catch (Exception) { continue; }
                if (!DriverFixable(code)) continue;

                // A device without a Name gets a localized placeholder. A HardwareID that isn't a
                // string array becomes an empty list, which MatchUpdates can never match.
                var p = new DriverProblem
                {
                    DeviceName = Wmi.Val(row, "Name") as string ?? Loc.T("Engine.Drivers.UnknownDevice"),
                    DeviceClass = Wmi.Val(row, "PNPClass") as string,
                    Manufacturer = Wmi.Val(row, "Manufacturer") as string,
                    ErrorCode = code,
                    Problem = Describe(code),
                    HardwareIds = (Wmi.Val(row, "HardwareID") as string[] ?? new string[0]).ToList(),
                };
                // Graphics problems get their advice here, and NeedsUpdateSearch and MatchUpdates
                // both skip them later.
                if (p.IsGraphics) p.GraphicsVendorAdvice = GraphicsAdvice(p.Manufacturer, p.DeviceName);
                problems.Add(p);
            }
            return problems;
        }

        /// <summary>
        /// Whether any of the problems is worth asking Windows Update about. Graphics drivers are left out: Windows Update doesn't
        /// offer them, so machines whose only trouble is a graphics card move on without the search.
        /// </summary>
        public static bool NeedsUpdateSearch(List<DriverProblem> problems)
        {
            // A null list gives false, and so do an empty list and a list holding only graphics
            // problems.
            return problems != null && problems.Any(p => !p.IsGraphics);
        }

        /// <summary>
        /// Connects each non-graphics problem to a driver that Windows Update offers for it, when there is one, by hardware ID.
        /// </summary>
        public static void MatchUpdates(List<DriverProblem> problems, IEnumerable<OptionalDriver> available)
        {
            if (problems == null || available == null) return;
            foreach (var driver in available)
            {
                var hwid = driver?.HardwareId;
                if (string.IsNullOrEmpty(hwid)) continue;
                // Only problems still without an UpdateId are considered, so the first driver in
                // the order of available that matches a device claims it. One driver can still be
                // assigned to several problems that share a hardware ID.
                foreach (var p in problems.Where(p => !p.IsGraphics && p.UpdateId == null))
                {
                    // Hardware IDs are compared whole and ignoring case, so "PCI\VEN_X" matches
                    // "pci\ven_x" but not a longer or shorter ID.
                    if (p.HardwareIds.Any(h => string.Equals(h, hwid, StringComparison.OrdinalIgnoreCase)))
                    {
                        p.UpdateTitle = driver.Title;
                        p.UpdateId = driver.UpdateId;
                    }
                }
            }
        }
    }
}
