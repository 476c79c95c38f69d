/*
 * Turns trust ratings and engine strings into what the process pages show, and keeps those pages
 * steady across refreshes. Label picks one fixed English label per rating, and LabelText and Text
 * map labels and engine phrases to localization keys through Loc. Text also handles composite
 * strings by splitting and reassembling them. KeepOrder reuses the previous list's order so rows
 * do not jump on refresh, and StillToRate reduces a set of paths to those still needing a rating.
 * The class holds no mutable state; its lookup tables are built once and only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.TrustRating
{
    /// <summary>
    /// How a TrustResult reads on the process pages: its label, the label's localized badge text,
    /// localized publisher and reason text, and the CPU column's text - plus helpers that keep a list's
    /// order across refreshes and pick the paths that still need a rating.
    /// </summary>
    public static class TrustDisplay
    {
        // The label of a row whose rating has not arrived yet.
        public const string Checking = "Checking…";

        // The label of a row whose file was not found.
        public const string Missing = "Missing";

        // The CPU column's text before a reading exists.
        public const string NoCpuYet = "—";

        // An Unknown answer whose publisher is "File not found".
        public static bool IsMissing(TrustResult t)
        {
            // Must stay in step with MissingResult: the publisher text is the only thing that sets
            // a missing file apart from any other Unknown rating.
            return t != null && t.Level == TrustLevel.Unknown && t.Publisher == "File not found";
        }

        // The answer given for a file that is not there.
        public static TrustResult MissingResult()
        {
            // Text maps this publisher string to its own localized key as well.
            return new TrustResult { Level = TrustLevel.Unknown, Publisher = "File not found" };
        }

        // The label shown for a rating.
        public static string Label(TrustResult t)
        {
            // Checked first, so an unfinished rating always reads as Checking, whatever its level
            // holds.
            if (TrustRatingService.IsPending(t))
            {
                return Checking;
            }
            if (t.Level == TrustLevel.Setting)
            {
                return "Setting";
            }
            // Tested before the final fallback, because a missing file carries the Unknown level
            // and would otherwise read as Unknown.
            if (IsMissing(t))
            {
                return Missing;
            }
            if (t.Level == TrustLevel.Suspicious)
            {
                return "Suspicious";
            }
            // System and Safe share one label, so the page draws no difference between them.
            if (t.Level == TrustLevel.Safe || t.Level == TrustLevel.System)
            {
                return "Safe";
            }
            return "Unknown";
        }

        // The localized badge text for a label; anything else passes through.
        public static string LabelText(string label)
        {
            // Cases must match the strings Label returns; Missing and Checking use the constants,
            // so those two cannot drift apart, while the other four are literals.
            switch (label)
            {
                case "Safe": return Services.Localization.Loc.T("Engine.Trust.Badge.Safe");
                case "Suspicious": return Services.Localization.Loc.T("Engine.Trust.Badge.Suspicious");
                case "Unknown": return Services.Localization.Loc.T("Engine.Trust.Badge.Unknown");
                case "Setting": return Services.Localization.Loc.T("Engine.Trust.Badge.Setting");
                case Missing: return Services.Localization.Loc.T("Engine.Trust.Badge.Missing");
                case Checking: return Services.Localization.Loc.T("Engine.Trust.Badge.Checking");
            }
            // Any other text, including one already localized, comes back unchanged.
            return label;
        }

        // Publisher tokens, reason components and other engine phrases, mapped to their localization keys.
        static readonly System.Collections.Generic.Dictionary<string, string> Tokens =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            // publisher tokens
            { "System", "Engine.Trust.Publisher.System" },
            { "File not found", "Engine.Trust.Publisher.FileNotFound" },
            { "Microsoft Store app", "Engine.Trust.Publisher.StoreApp" },
            { "Signed", "Engine.Trust.Publisher.Signed" },
            { "Invalid signature", "Engine.Trust.Publisher.InvalidSignature" },
            { "Couldn't check", "Engine.Trust.Publisher.CouldNotCheck" },
            { "Unsigned", "Engine.Trust.Publisher.Unsigned" },
            { "Unknown", "Engine.Trust.Publisher.Unknown" },
            { "Invalid URL", "Engine.Trust.Publisher.InvalidUrl" },
            { "Non-standard shell", "Engine.Trust.Publisher.NonStandardShell" },
            { "Store", "Engine.Trust.Publisher.Store" },
            { "Not from the store", "Engine.Trust.Publisher.NotFromStore" },
            // reason components
            { "not checked yet", "Engine.Trust.Reason.NotCheckedYet" },
            { "runs from a Temp folder", "Engine.Trust.Reason.Temp" },
            { "runs from AppData", "Engine.Trust.Reason.AppData" },
            { "random-looking name", "Engine.Trust.Reason.RandomName" },
            { "runs from the root of a drive", "Engine.Trust.Reason.DriveRoot" },
            { "system process name outside Windows folder", "Engine.Trust.Reason.SystemName" },
            { "couldn't read the target path", "Engine.Trust.Reason.UnreadableTarget" },
            { "target file not found", "Engine.Trust.Reason.TargetNotFound" },
            { "known browser hijacker", "Engine.Trust.Reason.Hijacker" },
            { "set by Ask bundled software, not by you", "Engine.Trust.Reason.AskBundled" },
            { "Ask search - fine if you chose it", "Engine.Trust.Reason.AskSearch" },
            { "Shell is not explorer.exe", "Engine.Trust.Reason.Shell" },
            { "installed from outside the browser's store", "Engine.Trust.Reason.OutsideStore" },
            { "Microsoft Defender also flags this", "Engine.Trust.Reason.Defender" },
            { "DraleRel's lab rates this as unwanted software", "Engine.Trust.Reason.LabPup" },
            { "DraleRel's lab rates this as malware", "Engine.Trust.Reason.LabMalware" },
            { "seen on only this PC", "Engine.Trust.Reason.SeenOnlyHere" },
            { "seen on fewer than 10 PCs", "Engine.Trust.Reason.SeenRare" },
            // blocker phrases
            { "Known spyware", "Engine.Trust.Blocker.KnownSpyware" },
            { "On your Allowed list", "Engine.Trust.Blocker.Allowed" },
            { "Blocked by you", "Engine.Trust.Blocker.BlockedByYou" },
            { "Allowed (alert limit reached)", "Engine.Trust.Blocker.AlertLimit" },
            { "Unsigned, suspicious", "Engine.Trust.Blocker.UnsignedSuspicious" },
            { "Unsigned, unknown", "Engine.Trust.Blocker.UnsignedUnknown" },
            { "Suspicious (new detection)", "Engine.Trust.Blocker.SuspiciousNew" },
            // blocker's flag strings
            { "New detection, not confirmed yet", "Engine.Trust.Blocker.Flag.NewDetection" },
            { "Known spyware, asking first", "Engine.Trust.Blocker.Flag.AskMode" },
            { "Microsoft or Windows file, check before blocking", "Engine.Trust.Blocker.Flag.Protected" },
            { "Remote access", "Engine.Trust.Blocker.RemoteAccess" },
            { "New on this PC", "Engine.Trust.Blocker.NewOnPc" },
            { "Lock Mode turned off from the alert", "Engine.Trust.Blocker.LockModeOffFromAlert" },
            { "Asked about today", "Engine.Trust.Blocker.AskedToday" },
            { "No publisher signature", "Engine.Trust.Blocker.Flag.NoSignature" },
            { "Runs from a temp folder", "Engine.Trust.Blocker.Flag.Temp" },
            { "Runs from AppData", "Engine.Trust.Blocker.Flag.AppData" },
            { "Just downloaded", "Engine.Trust.Blocker.Flag.Downloaded" },
            { "Runs from ProgramData", "Engine.Trust.Blocker.Flag.ProgramData" },
            // blocker's outcome words and ransomware shield words
            { "Blocked (no answer)", "Engine.Trust.Blocker.Result.NoAnswer" },
            { "Allowed (no answer)", "Engine.Trust.Blocker.Result.AllowedNoAnswer" },
            { "Allowed by you", "Engine.Trust.Blocker.Result.AllowedByYou" },
            { "Removed by you", "Engine.Trust.Blocker.Result.RemovedByYou" },
            { "Stopped", "Engine.Trust.Ransomware.Stopped" },
            { "DraleRel tripwire", "Engine.Trust.Ransomware.Tripwire" },
            { "Windows folder protection", "Engine.Trust.Ransomware.FolderProtection" },
            { "Blocked", "Engine.Trust.Ransomware.Blocked" },
            { "Would have been blocked", "Engine.Trust.Ransomware.WouldBlock" },
            { "locking files", "Engine.Trust.Ransomware.LockingFiles" },
            // persistence places
            { "Scheduled tasks", "Engine.Trust.Place.ScheduledTasks" },
            { "WMI", "Engine.Trust.Place.Wmi" },
            { "Image File Execution Options", "Engine.Trust.Place.Ifeo" },
            { "Winlogon", "Engine.Trust.Place.Winlogon" },
            { "AppInit / AppCert DLLs", "Engine.Trust.Place.AppInit" },
            { "COM hijacks", "Engine.Trust.Place.Com" },
            { "Browser helpers", "Engine.Trust.Place.BrowserHelpers" },
            { "Shell extensions", "Engine.Trust.Place.ShellExtensions" },
            { "Browser shortcuts", "Engine.Trust.Place.BrowserShortcuts" },
            { "Startup folders", "Engine.Trust.Place.StartupFolders" },
            { "Office add-ins", "Engine.Trust.Place.OfficeAddins" },
            // network settings
            { "Proxy", "Engine.Trust.Net.Proxy" },
            { "DNS", "Engine.Trust.Net.Dns" },
            { "Hosts file", "Engine.Trust.Net.Hosts" },
            { "Root certificates", "Engine.Trust.Net.RootCerts" },
            { "Browser policies", "Engine.Trust.Net.Policies" },
            // rescue categories
            { "Security fixes", "Engine.Rescue.Category.SecurityFixes" },
            { "Optimizations", "Engine.Rescue.Category.Optimizations" },
            { "Notification spam", "Engine.Rescue.Category.NotificationSpam" },
            { "Camera & Mic", "Engine.Rescue.Category.CameraMic" },
            { "Network settings", "Engine.Rescue.Category.Network" },
            { "Browser extension", "Engine.Rescue.Category.BrowserExtension" },
            { "Uninstall", "Engine.Rescue.Category.Uninstall" },
            { "Startup", "Engine.Rescue.Category.Startup" },
            { "Anti-Tracking", "Engine.Rescue.Category.AntiTracking" },
            { "Scan & clean", "Engine.Rescue.Category.ScanClean" },
            { "Ransomware Shield", "Engine.Rescue.Category.Ransomware" },
            { "Settings restored", "Engine.Rescue.Category.SettingsRestored" },
            { "Spyware removed", "Engine.Rescue.Category.SpywareRemoved" },
            // notification verdicts
            { "Spam", "Engine.Trust.Notif.Spam" },
            { "Looks fine", "Engine.Trust.Notif.LooksFine" },
        };

        // Localized text for a token: reasons joined with "; " are translated per component, and
        // anything unknown (e.g. "signer Example Corp") passes through.
        public static string Text(string token)
        {
            // Null and empty tokens come back as given.
            if (string.IsNullOrEmpty(token))
            {
                return token;
            }
            string key;
            // Exact matches win before any splitting, so a key that itself contains ", ", such as
            // "Unsigned, suspicious", is translated whole.
            if (Tokens.TryGetValue(token, out key))
            {
                return Services.Localization.Loc.T(key);
            }
            // Each part goes back through Text, so parts may themselves be shapes or comma lists,
            // and the split happens before shapes are tried. Example: "runs from AppData;
            // random-looking name" becomes the two translated reasons joined by the JoinNotes
            // text.
            if (token.Contains("; "))
            {
                return string.Join(
                    Services.Localization.Loc.T("Engine.Trust.JoinNotes"),
                    token.Split(new string[] { "; " }, StringSplitOptions.None).Select(Text));
            }
            // Name+sentence composites: "<prefix><name><suffix>" shapes only; the name is translated
            // itself when the suffix is empty and kept verbatim otherwise.
            foreach (var shape in Shapes)
            {
                // The length test requires a non-empty name, so "Known spyware ()" matches no
                // shape and passes through. Shapes are tried in array order and the first match
                // wins.
                if (token.StartsWith(shape.Item1, StringComparison.Ordinal)
                    && token.EndsWith(shape.Item2, StringComparison.Ordinal)
                    && token.Length > shape.Item1.Length + shape.Item2.Length)
                {
                    // Example: "Known spyware (Foo)" gives the name "Foo", kept verbatim in the
                    // KnownSpywareNamed pattern; "Spyware Blocker: Blocked" has an empty suffix,
                    // so "Blocked" is first translated and then formatted into FromBlocker.
                    string name = token.Substring(shape.Item1.Length,
                        token.Length - shape.Item1.Length - shape.Item2.Length);
                    return Services.Localization.Loc.F(shape.Item3,
                        shape.Item2.Length == 0 ? (object)Text(name) : (object)name);
                }
            }
            // Comma lists of known tokens ("Unknown, Store" -> "Unknown, Microsoft Store").
            if (token.Contains(", "))
            {
                // Each part is looked up directly, not through Text, and one unknown part leaves
                // the whole token untouched: "Unknown, Foo" comes back exactly as it is.
                string[] parts = token.Split(new string[] { ", " }, StringSplitOptions.None);
                if (parts.All(p => Tokens.ContainsKey(p)))
                {
                    return string.Join(
                        Services.Localization.Loc.T("Engine.Trust.JoinList"),
                        parts.Select(p => Services.Localization.Loc.T(Tokens[p])));
                }
            }
            return token;
        }

        // "prefix X suffix": translate X itself (empty suffix) or keep it verbatim under the pattern key.
        static readonly Tuple<string, string, string>[] Shapes = new Tuple<string, string, string>[]
        {
            Tuple.Create("Known spyware (", ")", "Engine.Trust.KnownSpywareNamed"),
            Tuple.Create("Microsoft Defender also flags this (", ")", "Engine.Trust.DefenderFlagsNamed"),
            Tuple.Create("Spyware Blocker: ", "", "Engine.Trust.FromBlocker"),
            Tuple.Create("Ransomware Shield: ", "", "Engine.Trust.FromRansomware"),
        };

        /// <summary>
        /// Rounds to at most one decimal in the current culture: 12.34 gives "12.3%" and 5.0 gives
        /// "5%"; a null reading gives the same dash as NoCpuYet.
        /// </summary>
        public static string Cpu(float? percent)
        {
            return percent == null ? "—" : percent.Value.ToString("0.#") + "%";
        }

        // Orders items as they stood in the previous list, matched by key without regard to case;
        // items the previous list did not hold go after it, in their own order.
        public static List<T> KeepOrder<T>(IEnumerable<T> items, IList<string> previous, Func<T, string> key)
        {
            // A null items argument gives an empty list, and without a previous order the items
            // keep their own order.
            List<T> list = (items ?? Enumerable.Empty<T>()).ToList();
            if (previous == null || previous.Count == 0)
            {
                return list;
            }
            var pos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // If previous repeats a key, its first position wins; null entries are skipped.
            for (int i = 0; i < previous.Count; i++)
            {
                if (previous[i] != null && !pos.ContainsKey(previous[i]))
                {
                    pos[previous[i]] = i;
                }
            }
            // Unmatched items sort after every previous position, offset by their index in the new
            // list, so they keep their own order. Example: previous ["b", "a"] and items a, c, b
            // give positions 1, 3, 0 and the order b, a, c.
            Func<T, int, int> place = (x, i) =>
            {
                int at;
                // A null key is looked up as the empty string.
                if (!pos.TryGetValue(key(x) ?? "", out at))
                {
                    return previous.Count + i;
                }
                return at;
            };
            // OrderBy is stable, so two items matching the same previous key keep their relative
            // order.
            return list.Select((x, i) => new { x, k = place(x, i) })
                       .OrderBy(p => p.k)
                       .Select(p => p.x)
                       .ToList();
        }

        // The distinct, trimmed, non-blank paths that isKnown does not already know.
        public static List<string> StillToRate(IEnumerable<string> paths, Func<string, bool> isKnown)
        {
            // Compares trimmed paths without regard to case, so spellings that differ only in case
            // or surrounding spaces count once, and the first one met is the one returned.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string path in paths ?? Enumerable.Empty<string>())
            {
                // A path joins seen even when isKnown accepts it, so its repeats are skipped
                // without asking again. Example: " C:\a.exe", "c:\A.EXE" and "" give just
                // "C:\a.exe".
                if (string.IsNullOrWhiteSpace(path) || !seen.Add(path.Trim()))
                {
                    continue;
                }
                // Without an isKnown, every distinct path counts as still to rate; isKnown always
                // receives the trimmed path.
                if (isKnown == null || !isKnown(path.Trim()))
                {
                    result.Add(path.Trim());
                }
            }
            return result;
        }
    }
}
