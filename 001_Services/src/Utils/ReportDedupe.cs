/*
 * Limits each distinct error report to one send per local calendar day. An exception is reduced to
 * a fingerprint built from its type, the first stack frame in the program's own namespaces, its
 * message with paths, GUIDs, registry keys, hex ids and numbers masked, and its inner exception
 * type. That fingerprint is hashed and looked up in a day map held in memory and mirrored to a
 * JSON file, so several processes share it. Allow and AllowKey go through a lazily created shared
 * instance, and every failure lets the report through rather than dropping it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Services.Admin;

namespace Services.Utils
{
    public sealed class ReportDedupe
    {
        /// <summary>
        /// Guards only the creation and replacement of the shared instance; per-instance state is
        /// locked with _gate.
        /// </summary>
        private static readonly object CurrentGate = new object();
        /// <summary>
        /// A frame counts as the program's own when its outermost type's namespace equals one of
        /// these or starts with one followed by a dot, so a namespace that merely shares the
        /// letters without the dot does not match.
        /// </summary>
        private static readonly string[] InAppPrefixes =
        {
            "Services", "FennoLin", "EvlaNex", "SydeFen",
            "SpyZooka", "BelvarexBugReport", "Spyzooka"
        };
        /// <summary>
        /// The optional braces are part of the match so a braced GUID becomes a single placeholder.
        /// </summary>
        private static readonly Regex Guid_ = new Regex(@"\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?",
                                                       RegexOptions.Compiled);
        /// <summary>
        /// A path ends at whitespace, a quote, an angle bracket or a pipe, so a path containing
        /// spaces is masked only up to its first space.
        /// </summary>
        private static readonly Regex DrivePath = new Regex(@"[A-Za-z]:\\[^\s'""<>|]*", RegexOptions.Compiled);
        private static readonly Regex UncPath = new Regex(@"\\\\[^\s'""<>|]+", RegexOptions.Compiled);
        private static readonly Regex RegPath = new Regex(@"\b(HKEY_[A-Z_]+|HKLM|HKCU|HKCR|HKU)\\[^\s'""<>|]*", RegexOptions.Compiled);
        /// <summary>
        /// Runs of eight or more hex digits are masked as well as 0x literals, so hashes and
        /// handles printed without a prefix also collapse.
        /// </summary>
        private static readonly Regex HexId = new Regex(@"\b0x[0-9a-fA-F]+\b|\b[0-9a-fA-F]{8,}\b", RegexOptions.Compiled);
        private static readonly Regex Number = new Regex(@"\d+", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Cap on stored fingerprints after the date pass; above it the entries with the oldest
        /// dates are dropped first.
        /// </summary>
        public const int MaxEntries = 500;
        private readonly string _file;
        private readonly object _gate = new object();
        /// <summary>
        /// Maps a hashed fingerprint to the local date it was last allowed; only the date part is
        /// kept.
        /// </summary>
        private readonly Dictionary<string, DateTime> _seen = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// UTC write time of the file as last read or written; MinValue makes the first load always
        /// read it.
        /// </summary>
        private DateTime _fileStamp = DateTime.MinValue;
        private static ReportDedupe _current;

        public ReportDedupe(string file)
        {
            _file = file;
            lock (_gate)
            {
                // Reads any existing file so a new process starts with what other processes
                // already recorded today.
                LoadIfChanged();
            }
        }

        public string FilePath
        {
            get { return _file; }
        }

        public static ReportDedupe Current
        {
            get
            {
                // Fast path without locking once the instance exists; the null check is repeated
                // under the lock so only one instance is built.
                ReportDedupe current = _current;
                if (current != null)
                    return current;
                lock (CurrentGate)
                {
                    if (_current == null)
                        _current = new ReportDedupe(DefaultFile());
                    return _current;
                }
            }
        }

        public static void UseForTests(string file)
        {
            lock (CurrentGate)
            {
                // Replaces the shared instance outright, discarding whatever the previous one held
                // in memory.
                _current = new ReportDedupe(file);
            }
        }

        public static bool Allow(Exception ex)
        {
            // A null exception is never suppressed.
            if (ex == null)
                return true;
            try
            {
                return Current.TryTake(Fingerprint(ex), DateTime.Now);
            }
            catch (Exception)
            {
                // A failure in fingerprinting or storage lets the report through.
                return true;
            }
        }

        public static bool AllowKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return true;
            try
            {
                // The prefix keeps explicit keys apart from exception fingerprints, which start
                // with a type name.
                return Current.TryTake("key|" + key, DateTime.Now);
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static string DefaultFile()
        {
            try
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SpyZooka", "report-dedupe.json");
            }
            catch (Exception)
            {
                // A null path makes the instance keep its map in memory only, because
                // LoadIfChanged and Save then do nothing.
                return null;
            }
        }

        public static string NormalizeMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return "";
            // Order matters: GUIDs go before the hex pass, which would otherwise mask their
            // segments separately, and hex ids go before plain numbers so 0x1F becomes <hex>
            // rather than #x#F. The placeholders contain no digits, so later passes leave them
            // alone. Example: "Access to C:\Temp\a1.log denied, code 5" becomes "Access to <path>
            // denied, code #".
            string text = Guid_.Replace(message, "<guid>");
            text = RegPath.Replace(text, "<reg>");
            text = DrivePath.Replace(text, "<path>");
            text = UncPath.Replace(text, "<path>");
            text = HexId.Replace(text, "<hex>");
            text = Number.Replace(text, "#");
            text = Spaces.Replace(text, " ").Trim();
            // Cut to 300 characters so very long messages still give a bounded fingerprint.
            if (text.Length > 300)
                text = text.Substring(0, 300);
            return text;
        }

        public static string TopInAppFrame(Exception ex)
        {
            try
            {
                // Frames run from the throw site outward, so the first match is the innermost
                // method belonging to the program itself.
                StackFrame[] frames = new StackTrace(ex, false).GetFrames();
                if (frames == null)
                    return "";
                foreach (StackFrame frame in frames)
                {
                    MethodBase method = frame == null ? null : frame.GetMethod();
                    Type type = method == null ? null : method.DeclaringType;
                    if (type == null)
                        continue;
                    // Nested types are walked up to the outermost type, whose name is what gets
                    // reported.
                    Type top = type;
                    while (top.DeclaringType != null)
                        top = top.DeclaringType;
                    string ns = top.Namespace ?? "";
                    // Digits are masked here too, so member names that differ only in numbers
                    // share one fingerprint.
                    if (InAppPrefixes.Any(p => ns == p || ns.StartsWith(p + ".", StringComparison.Ordinal)))
                        return Number.Replace(top.FullName + "." + method.Name, "#");
                }
            }
            catch (Exception)
            {
            }
            // Empty when no own frame exists or the stack can't be read; the fingerprint then
            // rests on the type and the message alone.
            return "";
        }

        public static string Fingerprint(Exception ex)
        {
            if (ex == null)
                return "";
            StringBuilder sb = new StringBuilder();
            // Produces "type|frame|message", plus "|innertype" when there is an inner exception.
            // For example, an IOException with no own frame gives "System.IO.IOException||The
            // process cannot access <path>".
            sb.Append(ex.GetType().FullName).Append('|')
              .Append(TopInAppFrame(ex)).Append('|')
              .Append(NormalizeMessage(ex.Message));
            if (ex.InnerException != null)
                sb.Append('|').Append(ex.InnerException.GetType().FullName);
            return sb.ToString();
        }

        private static string Hash(string s)
        {
            // Only the first 8 bytes of the SHA-1 digest are kept, giving a 16-character lowercase
            // hex key.
            using (SHA1 sha = SHA1.Create())
                return string.Concat(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Take(8).Select(b => b.ToString("x2")));
        }

        public bool TryTake(string fingerprint, DateTime now)
        {
            try
            {
                string key = Hash(fingerprint ?? "");
                lock (_gate)
                {
                    DateTime day;
                    // The in-memory check runs first, so a repeat on the same day costs no file
                    // access.
                    if (_seen.TryGetValue(key, out day) && day == now.Date)
                        return false;
                    // Reloading picks up entries written by other processes since the last read,
                    // and the check is then repeated against the merged map.
                    LoadIfChanged();
                    if (_seen.TryGetValue(key, out day) && day == now.Date)
                        return false;
                    // The day is recorded before saving; if the save fails, the in-memory entry
                    // still blocks repeats within this process.
                    _seen[key] = now.Date;
                    Prune(now.Date);
                    Save();
                    return true;
                }
            }
            catch (Exception)
            {
                // Any unexpected failure allows the report.
                return true;
            }
        }

        /// <summary>
        /// The field names become the JSON property names, so renaming them changes the file
        /// format.
        /// </summary>
        private sealed class FileModel
        {
            public int v = 1;
            public Dictionary<string, string> seen = new Dictionary<string, string>();
        }

        private void Prune(DateTime today)
        {
            // Keeps only dates from yesterday through tomorrow. Older entries can no longer match
            // today, and dates after tomorrow, such as those left by a clock set back, are dropped
            // too.
            foreach (string key in _seen.Where(kv => kv.Value < today.AddDays(-1) || kv.Value > today.AddDays(1))
                                        .Select(kv => kv.Key).ToList())
                _seen.Remove(key);
            // Example: if 520 entries remain after the date pass, the 20 with the earliest dates
            // are removed.
            if (_seen.Count > MaxEntries)
                foreach (string key in _seen.OrderBy(kv => kv.Value)
                                            .Take(_seen.Count - MaxEntries).Select(kv => kv.Key).ToList())
                    _seen.Remove(key);
        }

        private void LoadIfChanged()
        {
            if (_file == null)
                return;
            try
            {
                if (!File.Exists(_file))
                    return;
                DateTime stamp = File.GetLastWriteTimeUtc(_file);
                // An unchanged write time means nothing new to read, so the parse is skipped.
                if (stamp == _fileStamp)
                    return;
                FileModel parsed = JsonConvert.DeserializeObject<FileModel>(File.ReadAllText(_file));
                // The stamp is taken even when the parse yields nothing, so an empty or null
                // document isn't read again until the file changes.
                _fileStamp = stamp;
                if (parsed == null || parsed.seen == null)
                    return;
                foreach (KeyValuePair<string, string> kv in parsed.seen)
                {
                    DateTime day;
                    // An entry with a missing key or a date not in yyyy-MM-dd form is skipped on
                    // its own instead of the whole file being discarded.
                    if (kv.Key == null || !DateTime.TryParseExact(kv.Value, "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                        continue;
                    DateTime existing;
                    // The merge keeps the later date per key and never removes in-memory entries,
                    // so this process's own records survive an older write by another process.
                    if (!_seen.TryGetValue(kv.Key, out existing) || day > existing)
                        _seen[kv.Key] = day;
                }
            }
            catch (Exception)
            {
            }
        }

        private void Save()
        {
            if (_file == null)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                FileModel model = new FileModel();
                foreach (KeyValuePair<string, DateTime> kv in _seen)
                    model.seen[kv.Key] = kv.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string tmp = _file + ".tmp";
                // Writing to a side file first means a failed write leaves the previous file in
                // place.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(model));
                if (File.Exists(_file))
                    File.Delete(_file);
                File.Move(tmp, _file);
                // Storing this process's own write time stops the next LoadIfChanged from parsing
                // the file it just wrote.
                _fileStamp = File.GetLastWriteTimeUtc(_file);
            }
            catch (Exception)
            {
            }
        }
    }
}
