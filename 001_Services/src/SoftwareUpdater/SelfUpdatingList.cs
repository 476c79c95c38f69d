/*
 * Validates definitions of programs that update themselves and merges them into one list. Each
 * entry or trigger, from the built-in seed or from a downloaded JSON array, goes through Entry and
 * Trigger, which return null rather than throw. Merge puts the seed first and then the downloaded
 * entries. Tombstoned keys are dropped from both, and any repeated key keeps its first occurrence.
 * Find then picks from that list by winget id first and installed name second. Seed is built once
 * from SeedJson through the same Entry validation, so built-in entries meet the same rules as
 * downloaded ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Services.SoftwareUpdater
{
    /// <summary>Validation and merge for software-updater definition lists of
    /// self-updating programs. Downloaded entries are checked strictly
    /// (compiled regexes, allowlisted trigger kinds, bounded display names);
    /// a malformed entry or trigger is dropped. The built-in seed comes first,
    /// tombstoned keys are removed from both sides, and duplicate keys
    /// collapse first-wins.</summary>
    public static class SelfUpdatingList
    {
        /// <summary>Match deadline for every user-supplied name/publisher
        /// pattern, so a pathological pattern cannot stall the matcher.</summary>
        private static readonly TimeSpan RegexLimit = TimeSpan.FromMilliseconds(50);
        /// <summary>
        /// Keys are matched after Entry lowercases them, so "Chrome" arrives as "chrome": 1 to 40
        /// characters, starting with a letter or digit, then letters, digits, dots or hyphens.
        /// </summary>
        private static readonly Regex KeyRe = new Regex(@"^[a-z0-9][a-z0-9.\-]{0,39}$", RegexOptions.CultureInvariant);
        /// <summary>winget PackageIdentifier shape (Vendor.Product), never a
        /// free-form name — "chrome" would otherwise wildcard-match id*.</summary>
        private static readonly Regex IdRe = new Regex(@"^[A-Za-z0-9*][A-Za-z0-9._+\-*]{0,199}$", RegexOptions.CultureInvariant);
        /// <summary>An exe name, optionally below one relative directory;
        /// rooted paths are rejected.</summary>
        private static readonly Regex ExeRe = new Regex(@"^([A-Za-z0-9 ._()\-]{1,40}\\)?[A-Za-z0-9 ._()\-]{1,60}\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Empty arguments match here, which is why Open(exe, "") seed triggers survive validation;
        /// the allowed set has no quotes, ampersands, pipes or angle brackets.
        /// </summary>
        private static readonly Regex ArgsRe = new Regex(@"^[A-Za-z0-9 ._:/#?=+\-]{0,120}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Task names may hold braces, parentheses, backslashes and '*', so both folder-qualified
        /// names and trailing wildcards pass; the extra checks in Trigger bound what a wildcard may
        /// cover.
        /// </summary>
        private static readonly Regex TaskRe = new Regex(@"^[A-Za-z0-9 ._{}()\\*\-]{1,200}$", RegexOptions.CultureInvariant);
        /// <summary>Only the Settings app and Store schemes are accepted.</summary>
        private static readonly Regex UriRe = new Regex(@"^(ms-settings|ms-windows-store):[A-Za-z0-9/?=&._\-]{0,120}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Each '*'-separated piece is escaped, then the pieces are joined with ".*"; for example
        /// "Mozilla.Firefox.*" becomes ^Mozilla\.Firefox\..*$. A null pattern becomes ^$, which
        /// matches only the empty string, and the RegexLimit deadline applies to every match.
        /// </summary>
        public static Regex Wildcard(string pattern)
        {
            // '*' is the only wildcard; everything else is literal.
            var escaped = string.Join(".*", (pattern ?? "").Split('*').Select(Regex.Escape));
            return new Regex("^" + escaped + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexLimit);
        }

        /// <summary>
        /// Returns null for a blank pattern, one over 200 characters, or one that fails to parse
        /// (ArgumentException); the timeout is enforced when the regex is matched, not here.
        /// </summary>
        private static Regex Pattern(string p)
        {
            if (string.IsNullOrWhiteSpace(p) || p.Length > 200) return null;
            try { return new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexLimit); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The kind is trimmed and compared in lower case, so " Open " is accepted; an unknown kind
        /// or a failed check returns null, and Entry then drops only that trigger.
        /// </summary>
        public static SelfUpdateTriggerSpec Trigger(JToken t)
        {
            var o = t as JObject;
            if (o == null) return null;
            switch (((string)o["kind"] ?? "").Trim().ToLowerInvariant())
            {
                case "open":
                    var exe = ((string)o["exe"] ?? "").Trim();
                    var args = ((string)o["args"] ?? "").Trim();
                    // ExeRe's character class includes '.', so "..\\x.exe" would match the regex;
                    // splitting on '\\' and rejecting "." and ".." segments removes that case
                    // while still allowing "Sub\\x.exe".
                    if (!ExeRe.IsMatch(exe) || exe.Split('\\').Any(s => s == "." || s == "..") || !ArgsRe.IsMatch(args)) return null;
                    return new SelfUpdateTriggerSpec { Kind = SelfUpdateKind.Open, Exe = exe, Args = args };
                case "task":
                    var task = ((string)o["task"] ?? "").Trim();
                    // Stripping '*', spaces and backslashes must leave at least 4 characters:
                    // "*\\*" leaves 0 and is rejected, while "Opera scheduled Autoupdate*" passes;
                    // ".." anywhere is refused as well.
                    if (!TaskRe.IsMatch(task) || task.Contains("..") || task.Trim('*', ' ', '\\').Length < 4) return null; // no wildcard-everything
                    return new SelfUpdateTriggerSpec { Kind = SelfUpdateKind.Task, Task = task };
                case "uri":
                    var url = ((string)o["url"] ?? "").Trim();
                    if (!UriRe.IsMatch(url)) return null;
                    return new SelfUpdateTriggerSpec { Kind = SelfUpdateKind.Uri, Url = url };
                case "page":
                    // The page URL must survive WingetOutput.SafeHttps; a null result drops the
                    // trigger, and the value it returns is what gets stored.
                    var page = WingetOutput.SafeHttps((string)o["url"]);
                    return page == null ? null : new SelfUpdateTriggerSpec { Kind = SelfUpdateKind.Page, Url = page };
                default:
                    return null;
            }
        }

        /// <summary>
        /// A cast such as (string) on an object or array token throws; the catch below turns that
        /// into a null result, so one malformed entry never breaks the list it sits in.
        /// </summary>
        public static SelfUpdatingProgram Entry(JToken t)
        {
            var o = t as JObject;
            if (o == null) return null;
            try
            {
                var key = ((string)o["key"] ?? "").Trim().ToLowerInvariant();
                var name = ((string)o["name"] ?? "").Trim();
                // The display name must be 1 to 80 characters after trimming and contain no
                // control characters; otherwise the whole entry is rejected.
                if (!KeyRe.IsMatch(key) || name.Length == 0 || name.Length > 80
                    || name.Any(char.IsControl)) return null;
                var e = new SelfUpdatingProgram { Key = key, Name = name };
                // Non-string ids are skipped, and a bad id is dropped on its own without rejecting
                // the entry. After trimming '*' from the ends, at least 3 characters must remain,
                // so "*" or "*ab" is refused and "Mozilla.Firefox.*" is kept.
                var ids = o["wingetIds"] as JArray;
                if (ids != null)
                    foreach (var id in ids.Where(x => x.Type == JTokenType.String).Select(x => ((string)x).Trim()))
                        if (IdRe.IsMatch(id) && id.Trim('*').Length >= 3) e.WingetIds.Add(id);
                // An invalid or missing display-name pattern leaves DisplayName null, which only
                // removes that constraint; the check below still needs ids in that case.
                e.DisplayName = Pattern((string)o["displayName"]);
                // A missing or non-string publisher leaves no publisher constraint. A string that
                // fails Pattern rejects the entry, so a bad publisher never widens matching.
                if (o["publisher"] != null && o["publisher"].Type == JTokenType.String)
                {
                    e.Publisher = Pattern((string)o["publisher"]);
                    if (e.Publisher == null) return null; // invalid constraint, not a wildcard
                }
                // With no ids and no name pattern, nothing would narrow the match, so the entry is
                // refused.
                if (e.WingetIds.Count == 0 && e.DisplayName == null) return null; // would match everything
                var triggers = o["triggers"] as JArray;
                // Triggers keep their JSON order, and invalid ones are filtered out one by one.
                if (triggers != null) e.Triggers.AddRange(triggers.Select(Trigger).Where(x => x != null));
                // An entry without any valid trigger is rejected whole.
                return e.Triggers.Count == 0 ? null : e;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Seed first (built-in order), then validated downloaded
        /// entries in order; tombstoned keys (case-insensitive) are excluded
        /// from BOTH sides — the tombstone always wins over the seed.</summary>
        public static List<SelfUpdatingProgram> Merge(IEnumerable<SelfUpdatingProgram> seed, JToken downloaded, JToken removed)
        {
            // Tombstone keys arrive trimmed and lowercased from Keys, and the set compares
            // ignoring case.
            var gone = new HashSet<string>(Keys(removed), StringComparer.OrdinalIgnoreCase);
            var list = new List<SelfUpdatingProgram>();
            // First-wins per key: a duplicate key (or a downloaded list
            // repeating a seed key) must not yield two entries.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // seen.Add runs before the tombstone check, so a tombstoned seed key is still recorded
            // and a downloaded entry with the same key is excluded too. A downloaded "chrome" can
            // never replace the seed's "chrome", because the seed claims the key first. Null seed
            // items are skipped.
            foreach (var e in seed ?? Enumerable.Empty<SelfUpdatingProgram>())
                if (e != null && seen.Add(e.Key) && !gone.Contains(e.Key)) list.Add(e);
            // If the downloaded token is not an array, the result is just the filtered seed.
            var jarr = downloaded as JArray;
            if (jarr != null)
                foreach (var e in jarr.Select(Entry).Where(e => e != null))
                    if (seen.Add(e.Key) && !gone.Contains(e.Key)) list.Add(e);
            return list;
        }

        /// <summary>
        /// For example ["zoom", {"key": " Slack "}, 5] yields "zoom" and "slack"; numbers, blanks
        /// and objects without a string key are ignored.
        /// </summary>
        private static IEnumerable<string> Keys(JToken removed)
        {
            var arr = removed as JArray;
            if (arr == null) yield break;
            // Accept plain strings AND {key: "..."} objects.
            foreach (var x in arr)
            {
                var k = (x as JObject)?["key"];
                var key = x.Type == JTokenType.String ? (string)x : (k != null && k.Type == JTokenType.String ? (string)k : null);
                if (!string.IsNullOrWhiteSpace(key)) yield return key.Trim().ToLowerInvariant();
            }
        }

        public static List<SelfUpdatingProgram> Current() => Services.Definitions.DefinitionLists.SelfUpdatingPrograms(Seed);

        /// <summary>Identity: a match on the winget id wins; only when none
        /// matches is the installed display name/publisher used.</summary>
        public static SelfUpdatingProgram Find(IEnumerable<SelfUpdatingProgram> list, string wingetId, string displayName, string publisher)
        {
            // The input is materialised once because it is scanned twice. List order decides ties,
            // so within each pass the earliest matching entry wins.
            var all = (list ?? Enumerable.Empty<SelfUpdatingProgram>()).ToList();
            return all.FirstOrDefault(p => p.MatchesWingetId(wingetId))
                ?? all.FirstOrDefault(p => p.MatchesInstalled(displayName, publisher));
        }

        // ---- Built-in seed ----

        private static JObject E(string key, string name, string[] ids, string displayName, string publisher, params JObject[] triggers)
        {
            var o = new JObject { ["key"] = key, ["name"] = name, ["wingetIds"] = new JArray(ids.Cast<object>().ToArray()), ["displayName"] = displayName, ["triggers"] = new JArray(triggers.Cast<object>().ToArray()) };
            if (publisher != null) o["publisher"] = publisher;
            return o;
        }
        private static JObject Open(string exe, string args = "") => new JObject { ["kind"] = "open", ["exe"] = exe, ["args"] = args };
        private static JObject Task(string task) => new JObject { ["kind"] = "task", ["task"] = task };
        private static JObject Page(string url) => new JObject { ["kind"] = "page", ["url"] = url };

        /// <summary>
        /// Entry order here is the order Merge keeps and Find searches, so an earlier entry takes
        /// precedence. An entry that fails validation simply disappears from Seed without any
        /// error.
        /// </summary>
        public static JArray SeedJson() => new JArray(
            E("chrome", "Google Chrome", new[] { "Google.Chrome", "Google.Chrome.EXE", "Google.Chrome.Beta", "Google.Chrome.Dev", "Google.Chrome.Canary" }, @"^Google Chrome( (Beta|Dev|Canary))?$", @"^Google", Open("chrome.exe", "chrome://settings/help"), Page("https://support.google.com/chrome/answer/95414")),
            E("edge", "Microsoft Edge", new[] { "Microsoft.Edge", "Microsoft.Edge.Beta", "Microsoft.Edge.Dev" }, @"^Microsoft Edge( (Beta|Dev|Canary))?$", @"^Microsoft", Open("msedge.exe", "edge://settings/help"), Task("MicrosoftEdgeUpdateTaskMachineUA"), Page("https://www.microsoft.com/edge/download")),
            E("webview2", "Microsoft Edge WebView2 Runtime", new[] { "Microsoft.EdgeWebView2Runtime" }, @"^Microsoft Edge WebView2 Runtime$", @"^Microsoft", Task("MicrosoftEdgeUpdateTaskMachineUA"), Page("https://developer.microsoft.com/microsoft-edge/webview2/")),
            E("brave", "Brave", new[] { "Brave.Brave", "Brave.Brave.Beta", "Brave.Brave.Nightly" }, @"^Brave( (Beta|Nightly))?$", @"^Brave", Open("brave.exe", "brave://settings/help"), Page("https://brave.com/latest/")),
            E("firefox", "Mozilla Firefox", new[] { "Mozilla.Firefox", "Mozilla.Firefox.*" }, @"^Mozilla Firefox\b", @"^Mozilla", Open("firefox.exe", "about:preferences#general"), Page("https://support.mozilla.org/kb/update-firefox-latest-release")),
            E("opera", "Opera", new[] { "Opera.Opera", "Opera.OperaGX", "Opera.Opera.*", "Opera.OperaGX.*" }, @"^Opera( GX)?( (Stable|Beta|Developer))?( [0-9.]+)?$", @"^Opera", Open("launcher.exe", "opera://update"), Task("Opera scheduled Autoupdate*"), Task("Opera GX scheduled Autoupdate*"), Page("https://www.opera.com/download")),
            E("vivaldi", "Vivaldi", new[] { "Vivaldi.Vivaldi" }, @"^Vivaldi$", @"^Vivaldi", Open("vivaldi.exe", ""), Page("https://vivaldi.com/download/")),
            E("zoom", "Zoom", new[] { "Zoom.Zoom", "Zoom.Zoom.EXE" }, @"^Zoom( Workplace)?( \((32|64)-bit\))?$", @"^Zoom", Open("Zoom.exe", ""), Page("https://zoom.us/download")),
            E("teams", "Microsoft Teams", new[] { "Microsoft.Teams", "Microsoft.Teams.Classic", "Microsoft.Teams.Free" }, @"^Microsoft Teams( classic)?$", @"^Microsoft", Open("Update.exe", "--processStart Teams.exe"), Page("https://www.microsoft.com/microsoft-teams/download-app")),
            E("discord", "Discord", new[] { "Discord.Discord", "Discord.Discord.PTB", "Discord.Discord.Canary" }, @"^Discord( PTB| Canary)?$", @"^Discord", Open("Update.exe", "--processStart Discord.exe"), Page("https://discord.com/download")),
            E("slack", "Slack", new[] { "SlackTechnologies.Slack" }, @"^Slack( \(Machine( - MSI)?\))?$", @"^Slack", Open("Update.exe", "--processStart slack.exe"), Open("slack.exe", ""), Page("https://slack.com/downloads/windows")),
            E("spotify", "Spotify", new[] { "Spotify.Spotify" }, @"^Spotify$", @"^Spotify", Open("Spotify.exe", ""), Page("https://www.spotify.com/download/")),
            E("steam", "Steam", new[] { "Valve.Steam" }, @"^Steam$", @"^Valve", Open("steam.exe", ""), Page("https://store.steampowered.com/about/")),
            E("telegram", "Telegram Desktop", new[] { "Telegram.TelegramDesktop", "Telegram.TelegramDesktop.Beta" }, @"^Telegram Desktop\b", @"^Telegram", Open("Telegram.exe", ""), Page("https://desktop.telegram.org/")),
            E("signal", "Signal", new[] { "OpenWhisperSystems.Signal" }, @"^Signal$", @"^Signal", Open("Signal.exe", ""), Page("https://signal.org/download/windows/")),
            E("vscode", "Visual Studio Code", new[] { "Microsoft.VisualStudioCode", "Microsoft.VisualStudioCode.Insiders" }, @"^Microsoft Visual Studio Code( Insiders)?( \(User\))?$", @"^Microsoft", Open("Code.exe", ""), Page("https://code.visualstudio.com/updates")),
            E("githubdesktop", "GitHub Desktop", new[] { "GitHub.GitHubDesktop" }, @"^GitHub Desktop$", @"^GitHub", Open("Update.exe", "--processStart GitHubDesktop.exe"), Page("https://desktop.github.com/")),
            E("notion", "Notion", new[] { "Notion.Notion" }, @"^Notion$", @"^Notion", Open("Notion.exe", ""), Page("https://www.notion.com/desktop")),
            E("dropbox", "Dropbox", new[] { "Dropbox.Dropbox" }, @"^Dropbox$", @"^Dropbox", Task("DropboxUpdateTaskMachineUA"), Task("DropboxUpdateTaskUser*UA"), Page("https://www.dropbox.com/install")),
            E("onedrive", "Microsoft OneDrive", new[] { "Microsoft.OneDrive" }, @"^Microsoft OneDrive$", @"^Microsoft", Task("OneDrive Standalone Update Task*"), Task("OneDrive Per-Machine Standalone Update Task*"), Page("https://www.microsoft.com/microsoft-365/onedrive/download")),
            E("acrobat", "Adobe Acrobat", new[] { "Adobe.Acrobat.Reader.64-bit", "Adobe.Acrobat.Reader.32-bit", "Adobe.Acrobat.Pro", "Adobe.Acrobat.Pro.*" }, @"^Adobe (Acrobat|Reader)\b", @"^Adobe", Task("Adobe Acrobat Update Task"), Page("https://helpx.adobe.com/acrobat/release-note/release-notes-acrobat-reader.html")),
            E("office", "Microsoft 365", new[] { "Microsoft.Office" }, @"^Microsoft (365|Office 365)\b", @"^Microsoft", Task(@"\Microsoft\Office\Office Automatic Updates 2.0"), Page("https://support.microsoft.com/office/install-office-updates-2ab296f3-7f03-43a2-8e50-46de917611c5")),
            E("googledrive", "Google Drive", new[] { "Google.GoogleDrive" }, @"^Google Drive$", @"^Google", Page("https://www.google.com/drive/download/")),
            E("epic", "Epic Games Launcher", new[] { "EpicGames.EpicGamesLauncher" }, @"^Epic Games Launcher$", @"^Epic Games", Page("https://store.epicgames.com/download")));

        /// <summary>
        /// The list is parsed on first read and cached in _seed, so later reads return the same
        /// list instance.
        /// </summary>
        public static List<SelfUpdatingProgram> Seed { get { return _seed ?? (_seed = SeedJson().Select(Entry).Where(e => e != null).ToList()); } }
        private static List<SelfUpdatingProgram> _seed;
    }
}
