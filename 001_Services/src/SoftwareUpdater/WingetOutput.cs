/*
 * Turns winget's console text into SoftwareUpdate entries and picks an https download page for a
 * package. ParseUpgradeTable and ParseListTable clean every line, find a dashed separator, and
 * accept the header above it only in the English layout. From that header they record where each
 * column starts, then split each following row with Cut, which counts wide characters as two
 * cells. Every row passes through Make, which sets its state and flags ids or sources that are
 * shortened or fall outside the safe patterns. ParseModuleJson reads the JSON that ModuleScript
 * prints and feeds the same Make.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Services.Localization;
using Services.Models;

namespace Services.SoftwareUpdater
{
    public static class WingetOutput
    {
        /// <summary>
        /// An id containing this character is taken as shortened, and Make marks that entry
        /// NotUpdatableHere instead of Updatable.
        /// </summary>
        public const char Ellipsis = '…';
        /// <summary>
        /// ModuleMissing searches for this text, and it must stay equal to the literal that
        /// ModuleScript prints when the module is absent.
        /// </summary>
        public const string ModuleMissingMarker = "SZ:NOMODULE";
        /// <summary>
        /// ParseModuleJson reads only what follows this text, so it must stay equal to the literal
        /// that ModuleScript prints before the JSON.
        /// </summary>
        public const string JsonMarker = "SZ:JSON";

        /// <summary>
        /// English header words in column order; the upgrade parser requires the first four and
        /// allows the fifth, and it locates the columns in this order.
        /// </summary>
        private static readonly string[] EnglishHeader = { "Name", "Id", "Version", "Available", "Source" };
        /// <summary>
        /// An id must start with a letter or digit and be 1 to 200 characters drawn from letters,
        /// digits, dot, underscore, plus and hyphen, so spaces, quotes and other punctuation fail.
        /// </summary>
        private static readonly Regex SafeId = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._+\-]{0,199}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Same shape as SafeId but capped at 64 characters and without plus.
        /// </summary>
        private static readonly Regex SafeSource = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._\-]{0,63}$", RegexOptions.CultureInvariant);

        public static bool IsSafeId(string id)
        {
            // A null or empty id fails, so Make never marks an entry with an empty id as
            // Updatable.
            return !string.IsNullOrEmpty(id) && SafeId.IsMatch(id);
        }

        public static bool IsSafeSource(string source)
        {
            // Unlike an id, an empty or null source passes, because rows from a table without a
            // Source column carry an empty source.
            return string.IsNullOrEmpty(source) || SafeSource.IsMatch(source);
        }

        /// <summary>
        /// Replays console control characters: a backspace erases the last kept character, a tab
        /// becomes one space, and any other character below space, as well as DEL, is dropped. For
        /// example, "a\tb\bc" yields "a c". A backspace at the start has nothing to erase and is
        /// ignored.
        /// </summary>
        public static string CleanLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            var sb = new StringBuilder(line.Length);
            foreach (char c in line)
            {
                if (c == '\b') { if (sb.Length > 0) sb.Length--; continue; }
                if (c == '\t') { sb.Append(' '); continue; }
                if (c >= ' ' && c != 127) sb.Append(c);
            }

            return sb.ToString();
        }

        private static bool IsDashLine(string l)
        {
            // A separator must have at least ten characters after trimming, all ASCII hyphens or
            // box-drawing horizontals, so a short dash inside a row is not taken as one.
            var t = l.Trim();
            return t.Length >= 10 && t.All(c => c == '-' || c == '─');
        }

        public static int Cells(char c)
        {
            // Gives the console cell width of one UTF-16 char, so that positions match the aligned
            // columns. Chars in the listed East Asian wide and fullwidth ranges count 2, all
            // others 1. A surrogate pair counts 2 in total, all of it on the high half.
            if (char.IsLowSurrogate(c)) return 0;
            if (char.IsHighSurrogate(c)) return 2;
            int v = c;
            return (v >= 0x1100 && v <= 0x115F) || // Hangul Jamo
                   (v >= 0x2E80 && v <= 0x303E) || // CJK Radicals..CJK Symbols
                   (v >= 0x3041 && v <= 0x33FF) || // Hiragana, Katakana, CJK compat
                   (v >= 0x3400 && v <= 0x4DBF) || (v >= 0x4E00 && v <= 0x9FFF) || (v >= 0xA000 && v <= 0xA4CF) ||
                   (v >= 0xAC00 && v <= 0xD7A3) || // Hangul syllables
                   (v >= 0xF900 && v <= 0xFAFF) || // CJK compat ideographs
                   (v >= 0xFE30 && v <= 0xFE4F) || (v >= 0xFF00 && v <= 0xFF60) || (v >= 0xFFE0 && v <= 0xFFE6) // fullwidth forms
                   ? 2 : 1;
        }

        public static string[] Cut(string line, int[] starts)
        {
            // Splits a row at column starts measured in cells. Each char goes to the last column
            // whose start it has reached, and the cells are trimmed. For example, with starts
            // {0,5}, the line "ab   cd" gives "ab" and "cd". Starts must be ascending and
            // non-empty.
            var cells = new StringBuilder[starts.Length];
            for (int i = 0; i < cells.Length; i++) cells[i] = new StringBuilder();
            int col = 0;
            int c = 0;
            foreach (char ch in line)
            {
                while (c + 1 < starts.Length && col >= starts[c + 1]) c++;
                cells[c].Append(ch);
                // Advancing by cells rather than chars keeps rows containing wide names aligned
                // with the ASCII header.
                col += Cells(ch);
            }

            return cells.Select(p => p.ToString().Trim()).ToArray();
        }

        private static bool IsVersionLike(string v)
        {
            // A version cell must contain a digit or be exactly Unknown in any case, which rejects
            // words that a misaligned cut put in a version column.
            return !string.IsNullOrEmpty(v) && (v.Any(char.IsDigit) || string.Equals(v, "Unknown", StringComparison.OrdinalIgnoreCase));
        }

        public static WingetTable ParseUpgradeTable(string output)
        {
            // Kind stays NoTable until an English header is seen. A later non-English header turns
            // it into OtherLanguage, but a non-English header seen first leaves it at NoTable.
            var table = new WingetTable { Kind = WingetTableKind.NoTable };
            // CRLF is folded first, then both bare LF and bare CR split lines, so text after a
            // lone carriage return becomes its own line.
            var lines = (output ?? "").Replace("\r\n", "\n").Split('\n', '\r').Select(CleanLine).ToList();
            int[] starts = null;
            bool hasSource = false;
            // State carried across lines: starts holds the current table's column positions (null
            // means rows are ignored), hasSource tells whether a fifth column exists, and pin
            // records that the explicit-targeting notice has appeared.
            bool pin = false;

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line.IndexOf("require explicit targeting", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Every row read after this notice is flagged RequiresExplicitTarget, and the
                    // flag never resets within one output.
                    pin = true;
                    continue;
                }

                if (IsDashLine(line))
                {
                    // The header is the line directly above the dashes; a dash line on the first
                    // line has no header, so it fails the English check.
                    var header = i > 0 ? lines[i - 1] : "";
                    int indent = line.Length - line.TrimStart().Length;
                    int nameAt = header.IndexOf("Name", StringComparison.Ordinal);
                    // Leading characters before Name that hold no letters or digits are dropped
                    // for the word check only.
                    var trimmed = nameAt > 0 && !header.Substring(0, nameAt).Any(char.IsLetterOrDigit) ? header.Substring(nameAt) : header;
                    var words = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // The header must read exactly Name Id Version Available, optionally followed
                    // by Source; extra, missing or reordered words fail.
                    var english = words.Length >= 4 && words.Take(4).SequenceEqual(EnglishHeader.Take(4)) &&
                                  (words.Length == 4 || (words.Length == 5 && words[4] == "Source"));
                    if (!english)
                    {
                        // Only the English table layout is parsed; cutting the rows of any
                        // other layout would invent phantom updates with garbage ids.
                        if (table.Kind != WingetTableKind.NoTable) table.Kind = WingetTableKind.OtherLanguage;
                        starts = null;
                        continue;
                    }
                    // Drops the leading junk but keeps as many leading characters as the dash line
                    // is indented, so header offsets stay aligned with row offsets.
                    if (nameAt - indent > 0) header = header.Substring(nameAt - indent);
                    hasSource = words.Length == 5;
                    var cuts = new List<int>();
                    int from = 0;
                    foreach (var name in EnglishHeader.Take(hasSource ? 5 : 4))
                    {
                        // Finds each column word as a whole token after the previous one, so a
                        // name is not matched inside a longer word; these char offsets serve as
                        // the cell offsets that Cut uses.
                        var m = Regex.Match(header.Substring(from), @"(?<![^\s])" + Regex.Escape(name) + @"(?![^\s])");
                        cuts.Add(from + m.Index);
                        from = from + m.Index + name.Length;
                    }
                    starts = cuts.ToArray();
                    table.Kind = WingetTableKind.English;
                    continue;
                }

                // Blank lines, and lines outside a recognized table, are skipped.
                if (starts == null || string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                // A line directly above a dash line is the next table's header, not a row.
                if (i + 1 < lines.Count && IsDashLine(lines[i + 1]))
                {
                    continue;
                }

                SoftwareUpdate row = ReadRow(line, starts, hasSource);
                if (row != null)
                {
                    row.RequiresExplicitTarget = pin;
                    table.Updates.Add(row);
                }
                else if (line.Trim().Length > 0 && line.Contains("  "))
                {
                    // A line that cannot be read lands in Skipped only when it contains a double
                    // space, so column-like text is kept while plain sentences are dropped.
                    table.Skipped.Add(line);
                }
            }

            return table;
        }

        /// <summary>
        /// Uses the same line walk as ParseUpgradeTable, but accepts Name Id Version followed by
        /// any distinct mix of Available and Source, keeps those column names, and reads cells by
        /// name. It has no space-split fallback and no explicit-targeting flag.
        /// </summary>
        public static WingetTable ParseListTable(string output)
        {
            var table = new WingetTable { Kind = WingetTableKind.NoTable };
            var lines = (output ?? "").Replace("\r\n", "\n").Split('\n', '\r').Select(CleanLine).ToList();
            int[] starts = null;
            string[] cols = null;

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (IsDashLine(line))
                {
                    var header = i > 0 ? lines[i - 1] : "";
                    int indent = line.Length - line.TrimStart().Length;
                    int nameAt = header.IndexOf("Name", StringComparison.Ordinal);
                    // Here the header is trimmed before the word check, and only when the part
                    // before Name holds no letters or digits and lies beyond the dash indent.
                    if (nameAt > 0 && !header.Substring(0, nameAt).Any(char.IsLetterOrDigit) && nameAt - indent > 0)
                    {
                        header = header.Substring(nameAt - indent);
                    }
                    var words = header.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    bool english = words.Length >= 3 && words.Length <= 5 &&
                                   words[0] == "Name" && words[1] == "Id" && words[2] == "Version" &&
                                   words.Skip(3).All(w => w == "Available" || w == "Source") &&
                                   words.Distinct().Count() == words.Length;
                    if (!english)
                    {
                        // A table in any other layout is not parsed, so no phantom updates are built from it.
                        if (table.Kind != WingetTableKind.NoTable) table.Kind = WingetTableKind.OtherLanguage;
                        starts = null;
                        continue;
                    }
                    var cuts = new List<int>();
                    int from = 0;
                    // The cut positions follow the header's own word order, which cols keeps for
                    // the lookups below.
                    foreach (var name in words)
                    {
                        var match = Regex.Match(header.Substring(from), @"(?<![^\s])" + Regex.Escape(name) + @"(?![^\s])");
                        cuts.Add(from + match.Index);
                        from = from + match.Index + name.Length;
                    }
                    starts = cuts.ToArray();
                    cols = words;
                    table.Kind = WingetTableKind.English;
                    continue;
                }

                if (starts == null || string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                if (i + 1 < lines.Count && IsDashLine(lines[i + 1]))
                {
                    continue;
                }

                var cells = Cut(line, starts);
                string Col(string name)
                {
                    // A column the table lacks yields an empty string, so a list without Available
                    // or Source gives empty values rather than failing.
                    int j = Array.IndexOf(cols, name);
                    return j >= 0 && j < cells.Length ? cells[j] : "";
                }

                var id = Col("Id");
                var version = Col("Version");
                var available = Col("Available");
                var source = Col("Source");
                // The id must have no spaces and Version must look like a version. Available may
                // be empty, so rows without an update are still kept.
                if (string.IsNullOrEmpty(id) || id.Any(char.IsWhiteSpace) || !IsVersionLike(version) || available.Any(char.IsWhiteSpace) || source.Any(char.IsWhiteSpace))
                {
                    if (line.Contains("  ")) table.Skipped.Add(line);
                    continue;
                }

                table.Updates.Add(Make(id, Col("Name"), version, available, source));
            }

            return table;
        }

        private static SoftwareUpdate ReadRow(string line, int[] starts, bool hasSource)
        {
            // Trusts the header's column cut first and falls back to splitting by spaces only when
            // the cells fail RowLooksRight. Returns null when neither reading fits.
            var cells = Cut(line, starts);
            var name = cells[0];
            var id = cells[1];
            var installed = cells[2];
            var available = cells[3];
            var source = hasSource ? cells[4] : "";

            if (!RowLooksRight(id, installed, available, source))
            {
                // The columns cut at the header's alignment did not fit this row. Read it by its
                // spaces, from the right edge inward: source → available → installed → id, the
                // remainder being the name whole.
                var all = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // For example, "My App  My.App  1.0  2.0  winget" gives source winget, available
                // 2.0, installed 1.0, id My.App and the name "My App", because only the name may
                // contain spaces.
                int need = hasSource ? 5 : 4;
                if (all.Count < need)
                {
                    return null;
                }
                int i = all.Count - 1;
                source = hasSource ? all[i--] : "";
                available = all[i--];
                installed = all[i--];
                // A version printed as "< 1.2" is two tokens, so the comparison sign is joined
                // back onto the installed version.
                if (i >= 1 && (all[i] == "<" || all[i] == ">"))
                {
                    installed = all[i--] + " " + installed;
                }
                // At least one token must remain before the id to form the name; otherwise the row
                // is rejected.
                if (i < 1)
                {
                    return null;
                }
                id = all[i--];
                name = string.Join(" ", all.Take(i + 1));
                if (!RowLooksRight(id, installed, available, source))
                {
                    return null;
                }
            }

            return Make(id, name, installed, available, source);
        }

        private static bool RowLooksRight(string id, string ver, string avail, string src)
        {
            // Unlike the list check, an update row must show a real available version, so Unknown
            // is refused there, although the installed version may still be Unknown.
            return !string.IsNullOrEmpty(id) && !id.Any(char.IsWhiteSpace) &&
                   IsVersionLike(ver) && IsVersionLike(avail) &&
                   !string.Equals(avail, "Unknown", StringComparison.OrdinalIgnoreCase) &&
                   !src.Any(char.IsWhiteSpace);
        }

        public static SoftwareUpdate Make(string id, string name, string installed, string available, string source)
        {
            // Every parser builds its entries here, so the state rules live in one place. A blank
            // name falls back to the id.
            var u = new SoftwareUpdate
            {
                Id = (id ?? "").Trim(),
                Name = string.IsNullOrWhiteSpace(name) ? (id ?? "").Trim() : name.Trim(),
                Version = (installed ?? "").Trim(),
                AvailableVersion = (available ?? "").Trim(),
                Source = (source ?? "").Trim(),
                State = SoftwareUpdateState.Updatable
            };
            // UnknownVersion is set first so the checks below can override it: a shortened or
            // unusual id wins over an unknown installed version.
            if (IsUnknownVersion(u.Version)) u.State = SoftwareUpdateState.UnknownVersion;
            if (u.Id.IndexOf(Ellipsis) >= 0)
            {
                u.State = SoftwareUpdateState.NotUpdatableHere;
                u.NotUpdatableReason = Loc.T("Engine.SoftwareUpdater.NotUpdatable.ShortenedId");
            }
            else if (!IsSafeId(u.Id) || !IsSafeSource(u.Source))
            {
                u.State = SoftwareUpdateState.NotUpdatableHere;
                u.NotUpdatableReason = Loc.T("Engine.SoftwareUpdater.NotUpdatable.UnusualId");
            }

            return u;
        }

        public static bool IsUnknownVersion(string v)
        {
            // Null, blank, or the word Unknown in any case all count as unknown.
            return string.IsNullOrWhiteSpace(v) || string.Equals(v.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase);
        }

        public static string ModuleScript
        {
            // This PowerShell command exits 0 after printing the missing-module marker when
            // Microsoft.WinGet.Client is absent. Otherwise it prints the JSON marker and
            // compressed JSON of packages that have a source and either an update or no usable
            // installed version but some available version. Available is the first of
            // AvailableVersions. The selected property names must match the keys ParseModuleJson
            // reads, and UTF-8 output keeps non-ASCII names intact.
            get
            {
                return "$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; " +
                       "if (-not (Get-Module -ListAvailable -Name Microsoft.WinGet.Client)) { Write-Output 'SZ:NOMODULE'; exit 0 }; " +
                       "Import-Module Microsoft.WinGet.Client; " +
                       "$p = @(Get-WinGetPackage | Where-Object { $_.Source -and ($_.IsUpdateAvailable -or ((-not $_.InstalledVersion -or $_.InstalledVersion -eq 'Unknown') -and @($_.AvailableVersions).Count -gt 0)) } | " +
                       "Select-Object Id, Name, InstalledVersion, @{n='Available';e={@($_.AvailableVersions)[0]}}, Source); " +
                       "Write-Output 'SZ:JSON'; ConvertTo-Json -InputObject $p -Compress -Depth 3";
            }
        }

        public static bool ModuleMissing(string output)
        {
            return (output ?? "").IndexOf(ModuleMissingMarker, StringComparison.Ordinal) >= 0;
        }

        public static List<SoftwareUpdate> ParseModuleJson(string output)
        {
            // Anything printed before the marker is skipped.
            var body = output ?? "";
            int marker = body.IndexOf(JsonMarker, StringComparison.Ordinal);
            if (marker >= 0) body = body.Substring(marker + JsonMarker.Length);
            body = body.Trim();
            if (body.Length == 0)
            {
                return null;
            }

            Newtonsoft.Json.Linq.JToken token;
            try
            {
                token = Newtonsoft.Json.Linq.JToken.Parse(body);
            }
            catch (Exception)
            {
                return null;
            }

            // A single JSON value is wrapped into a one-element array, and items that are not
            // objects are ignored.
            var items = token as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray(token);
            var result = new List<SoftwareUpdate>();
            foreach (var item in items.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                // Casting a missing key gives null, which Make turns into empty text; entries
                // without an id are dropped.
                var id = (string)item["Id"];
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }
                result.Add(Make(id, (string)item["Name"], (string)item["InstalledVersion"], (string)item["Available"], (string)item["Source"]));
            }
            return result;
        }

        public static string DownloadPageFromShow(string output)
        {
            // Only the first Homepage line and the first Publisher Url line are kept, and the
            // labels match case-sensitively.
            string home = null, publisher = null;
            foreach (var raw in (output ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var line = CleanLine(raw).Trim();
                if (line.StartsWith("Homepage:", StringComparison.Ordinal)) home = home ?? line.Substring("Homepage:".Length).Trim();
                else if (line.StartsWith("Publisher Url:", StringComparison.Ordinal)) publisher = publisher ?? line.Substring("Publisher Url:".Length).Trim();
            }

            // The homepage is preferred, but each candidate must pass SafeHttps, so a non-https
            // homepage falls back to the publisher URL, and null results when neither passes.
            return SafeHttps(home) ?? SafeHttps(publisher);
        }

        public static string SafeHttps(string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
            {
                return null;
            }
            if (uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
            {
                return null;
            }
            return uri.AbsoluteUri;
        }
    }
}
