/*
 * Collects flagged system entries into a serializable report, sends it, and separately lists
 * Winsock providers from the registry. Build turns each SystemItem into an Entry, passes every
 * path and value through Anonymize, finds the file behind the item and hashes it only when its
 * trust is weak. ToJson produces the text that Upload posts and that SaveLocally writes as a
 * fallback; TicketFrom reads the server's answer, and IsNoConnection decides when Upload throws
 * NoConnectionException instead of returning null. WinsockCatalog.Read walks both catalogue views
 * through caller-supplied delegates, ToItems turns its entries into SystemItems, and ReadThisPc
 * connects those delegates to the real registry.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Localization;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Services.Definitions;
using Services.Infrastructure;
using Services.TrustRating;

namespace Services.AdvancedTools
{
    /// <summary>
    /// The analyzed-content report: the command line of each item and, if it is a file, its hashes,
    /// size and publisher. Users send it themselves; nothing is uploaded that they did not ask for.
    ///
    /// The content goes through one place first: Anonymize, which replaces the profile
    /// path and the sign-in name with placeholders.
    /// </summary>
    public static class SpywareReport
    {
        /// <summary>
        /// Top-level JSON document; Format and CreatedUtc are set when the object is created, and
        /// Build fills the rest.
        /// </summary>
        public class Report
        {
            public int Format { get; set; } = FormatVersion;
            public string InstallId { get; set; }
            public string AppVersion { get; set; }
            public string WindowsVersion { get; set; }
            public bool IsPro { get; set; }
            public string Language { get; set; }
            public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
            public string UserName { get; set; }
            public string UserEmail { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Starts as an empty list and is never null, so Build can add to it directly.
            /// </summary>
            public List<Entry> Entries { get; set; } = new List<Entry>();
        }

        /// <summary>
        /// One flagged item. Name, Location, Value and FilePath hold anonymized text. The hash and
        /// size fields stay null when no file was found, when the file was not worth hashing, or
        /// when it could not be read.
        /// </summary>
        public class Entry
        {
            public string Category { get; set; }
            public string Name { get; set; }
            public string Location { get; set; }
            public string Value { get; set; }
            public string FilePath { get; set; }
            public string Sha256 { get; set; }
            public string Md5 { get; set; }
            /// <summary>
            /// Nullable so that an unreadable file serializes as null rather than as zero.
            /// </summary>
            public long? FileSize { get; set; }
            public string Publisher { get; set; }
            public string Trust { get; set; }
            public string TrustReason { get; set; }
        }

        /// <summary>
        /// Written into every Report through the default value of Format.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// Replaces the profile path and the sign-in name with placeholders. Case-insensitive,
        /// since the same folder may be written with different casing.
        /// </summary>
        public static string Anonymize(string text, string userName, string profilePath)
        {
            // Null and empty text are returned unchanged, so callers can pass missing fields
            // directly.
            if (string.IsNullOrEmpty(text)) return text;
            // The profile is replaced before the user name because the name is part of the profile
            // path and would otherwise break that match. The trailing backslash is removed, so
            // C:\Users\demo\ matches as C:\Users\demo, and C:\USERS\DEMO\Desktop\a.exe becomes
            // %USERPROFILE%\Desktop\a.exe. A one-character user name is never replaced.
            if (!string.IsNullOrEmpty(profilePath))
                text = Regex.Replace(text, Regex.Escape(profilePath.TrimEnd('\\')),
                                     "%USERPROFILE%", RegexOptions.IgnoreCase);
            // Word-bounded so a short name does not eat half of some other word.
            if (!string.IsNullOrEmpty(userName) && userName.Length >= 2)
                text = Regex.Replace(text, @"(?<![A-Za-z0-9])" + Regex.Escape(userName) + @"(?![A-Za-z0-9])",
                                     "%USERNAME%", RegexOptions.IgnoreCase);
            // Account SIDs identify the machine and the user, so they are replaced as well.
            text = Regex.Replace(text, @"S-1-5-21-\d+-\d+-\d+-\d+", "%USERSID%");
            // Only SIDs of the S-1-5-21 form with four numeric parts match; for example,
            // S-1-5-21-1-2-3-1001 becomes %USERSID%.
            return text;
        }

        /// <summary>
        /// Builds the report without sending it. The name and email are stored as given, while
        /// every item path, key and value is anonymized against the current Windows user name and
        /// profile folder. A null items sequence gives a report with no entries.
        /// </summary>
        public static Report Build(IEnumerable<SystemItem> items, string name, string email, string description, bool isPro = false)
        {
            var user = Environment.UserName;
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Func<string, string> anon = s => Anonymize(s, user, profile);

            // One line per install, so the ticket can say whether this belongs to a paying
            // user. None of it is collected until the user decides to send something.
            var report = new Report
            {
                InstallId = Safe(() => PopupTracker.InstallId()),
                AppVersion = Safe(() => Constants.AppVersion) ?? Safe(() => Assembly.GetEntryAssembly()?.GetName().Version.ToString()),
                WindowsVersion = Environment.OSVersion.VersionString,
                UserName = name,
                UserEmail = email,
                Description = description,
                IsPro = isPro,
                Language = Safe(() => Loc.Language.Code)
            };
            // Entries keep the order of items.
            foreach (var item in items ?? Enumerable.Empty<SystemItem>())
            {
                // A trust rating already attached to the item wins; otherwise the item is rated
                // here. A null rating leaves Publisher, Trust and TrustReason null.
                var trust = item.Trust ?? AdvancedSystemReportService.RateSystemItem(item);
                // Null when no candidate field names an existing rooted file; the entry then has
                // no file fields.
                var file = ResolveFile(item);
                // Value takes Content when Content has text and falls back to the item's Value
                // otherwise.
                var entry = new Entry
                {
                    Category = item.Type.ToString(),
                    Name = anon(item.Path),
                    Location = anon(item.Key),
                    Value = anon(string.IsNullOrEmpty(item.Content) ? item.Value : item.Content),
                    Publisher = trust?.Publisher,
                    Trust = trust?.Level.ToString(),
                    TrustReason = trust?.Reason
                };
                if (file != null)
                {
                    // Only the stored copy is anonymized; the raw path is still used below to open
                    // the file.
                    entry.FilePath = anon(file);
                    // Hashing every library gets slow; only the ones that rated poorly need it.
                    bool worth = trust == null || trust.Level == TrustLevel.Unknown || trust.Level == TrustLevel.Suspicious;
                    // Size is read before hashing, so a file that cannot be hashed still keeps its
                    // size. If reading the size fails, only the path is kept.
                    try
                    {
                        entry.FileSize = new FileInfo(file).Length;
                        // Files rated anything other than Unknown or Suspicious keep only path and
                        // size. Unrated, Unknown and Suspicious files get both digests from a
                        // single read.
                        if (worth) { string md5; entry.Sha256 = Hashes(file, out md5); entry.Md5 = md5; }
                    }
                    catch { /* locked or gone - the ticket still has everything else */ }
                }
                report.Entries.Add(entry);
            }
            return report;
        }

        /// <summary>
        /// Returns the first of ExePath, Content and Value that names an existing file. Each is
        /// reduced to a path by TrustRatingService.ExtractFilePath and has its environment
        /// variables expanded. Only rooted paths are accepted, so a bare name never resolves
        /// against the working folder. An error on one candidate moves on to the next.
        /// </summary>
        static string ResolveFile(SystemItem item)
        {
            foreach (var candidate in new[] { item.ExePath, item.Content, item.Value })
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(candidate)) continue;
                    // A null extraction becomes an empty string, which is not rooted and is
                    // skipped.
                    var p = Environment.ExpandEnvironmentVariables(TrustRatingService.ExtractFilePath(candidate) ?? "");
                    if (Path.IsPathRooted(p) && File.Exists(p)) return p;
                }
                catch { }
            }
            return null;
        }

        // Shares the file while hashing it, so a file another process holds open can still be read.
        public static string Sha256(string file)
        {
            // Returns the digest as lowercase hex without separators; for example, bytes AB CD
            // give abcd.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Computes SHA-256 and MD5 in one pass and returns both as lowercase hex. The file is
        /// opened with the same sharing as Sha256. Errors while opening or reading go to the
        /// caller, which Build catches.
        /// </summary>
        public static string Hashes(string file, out string md5)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var md = System.Security.Cryptography.MD5.Create())
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // One pass, two digests.
                var buffer = new byte[81920];
                int n;
                // Read returns 0 only at end of file, so a short last chunk is fed with its real
                // length n.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The output buffer is null because only the running digest state is needed.
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    md.TransformBlock(buffer, 0, n, null, 0);
                }
                // A final call with zero bytes closes both digests; Hash can be read only after
                // this call.
                sha.TransformFinalBlock(buffer, 0, 0);
                md.TransformFinalBlock(buffer, 0, 0);
                md5 = BitConverter.ToString(md.Hash).Replace("-", "").ToLowerInvariant();
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Turns any exception into null, so a failing source blanks only its own field; AppVersion
        /// uses this to fall back to the entry assembly version.
        /// </summary>
        static string Safe(Func<string> f) { try { return f(); } catch { return null; } }

        /// <summary>
        /// Writes the JSON into a fixed folder under the user's Documents folder, creating the
        /// folder if needed, and names the file after the local time to the second. Returns the
        /// full path; IO errors are thrown to the caller.
        /// </summary>
        public static string SaveLocally(string json)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DraleRel Reports");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "DraleRel report " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".json");
            File.WriteAllText(file, json);
            return file;
        }

        // Deliberately loose.
        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email)
                && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");
        }

        // Every failed upload is recorded in the app log.
        public static Action<string> Log = m => { try { new LoggerNLog().Error(m); } catch { } };

        /// <summary>
        /// Indented JSON; this same string is what Upload sends and SaveLocally writes.
        /// </summary>
        public static string ToJson(Report r) { return JsonConvert.SerializeObject(r, Formatting.Indented); }

        // Accepts "ok:<ticket>" or a JSON answer like {"result":"ok","ticket":"..."}; returns the ticket,
        // "ok" when an accepted answer carries none, and null otherwise.
        public static string TicketFrom(string body)
        {
            // Null becomes empty text, which fails both the prefix test and the JSON parse and so
            // yields null.
            body = (body ?? "").Trim();
            // The prefix test is case-sensitive. For example, ok: 42 gives 42, while ok: followed
            // by nothing gives null.
            if (body.StartsWith("ok:")) { var t = body.Substring(3).Trim(); return t.Length > 0 ? t : null; }
            try
            {
                // Anything that is not a JSON object throws here and ends as null.
                var json = Newtonsoft.Json.Linq.JObject.Parse(body);
            // result is checked first and status only when result is absent; a missing or non-ok
            // value rejects the answer.
            if (!string.Equals((string)json["result"] ?? (string)json["status"], "ok", StringComparison.OrdinalIgnoreCase)) return null;
                // Tries ticket, then id, then ticket_id; {"status":"ok"} with none of them gives
                // ok.
                var t = (string)json["ticket"] ?? (string)json["id"] ?? (string)json["ticket_id"];
                return string.IsNullOrWhiteSpace(t) ? "ok" : t.Trim();
            }
            catch { return null; }
        }

        // Throws the "no connection" flavour when the machine cannot reach the server at all, so the
        // window can tell the two situations apart.
        public static string Upload(string json, string url, string activationCode)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing anything already
                // enabled, so later connections in the process are affected too.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                // A new client per call with a 60-second limit; HttpClient reports that limit as a
                // TaskCanceledException, which IsNoConnection counts as no connection.
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    const string Ct = "application/json";
                    var content = new System.Net.Http.StringContent(json, Encoding.UTF8, Ct);
                    // The activation code, when there is one, goes along as a header.
                    if (!string.IsNullOrEmpty(activationCode))
                        content.Headers.Add("X-DraleRel-Code", activationCode);
                    // Blocks the calling thread until the response arrives; .Result wraps failures
                    // in an AggregateException, which is why IsNoConnection looks inside it.
                    var response = http.PostAsync(url, content).Result;
                    var body = response.Content.ReadAsStringAsync().Result ?? "";
                    // A non-success status never yields a ticket, whatever the body says.
                    var ticket = response.IsSuccessStatusCode ? TicketFrom(body) : null;
                    // Only failures are logged, with at most the first 60 characters of the body
                    // and a marker when no activation code was sent.
                    if (ticket == null)
                        Log?.Invoke("[Report] " + url + ": HTTP " + (int)response.StatusCode + " "
                                    + (body.Length > 60 ? body.Substring(0, 60) : body)
                                    + (string.IsNullOrEmpty(activationCode) ? " (no code)" : ""));
                    // Null here means the server answered but did not accept the report.
                    return ticket;
                }
            }
            catch (Exception ex) when (IsNoConnection(ex))
            {
                Log?.Invoke("[Report] " + url + ": no connection");
                // The original exception becomes the inner exception.
                throw new NoConnectionException(ex);
            }
            catch (Exception ex)
            {
                Log?.Invoke("[Report] " + url + ": " + ex.GetBaseException().Message);
                // Any other error returns null, just like a rejection, so the caller treats the
                // server as reached.
                return null;
            }
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception and stops at the first
        /// matching link. For example, an HttpRequestException wrapping a WebException with
        /// ConnectFailure counts as no connection.
        /// </summary>
        public static bool IsNoConnection(Exception ex)
        {
            // Connect failures, timeouts and name resolution ARE no connection - the server was never
            // reached, so the user still has a chance to send the same thing later. HttpClient raises
            // TaskCanceledException on its own timeout.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is System.Threading.Tasks.TaskCanceledException) return true;
                if (e is WebException w && (w.Status == WebExceptionStatus.NameResolutionFailure
                    || w.Status == WebExceptionStatus.ConnectFailure
                    || w.Status == WebExceptionStatus.Timeout
                    || w.Status == WebExceptionStatus.ProxyNameResolutionFailure)) return true;
                // Any socket error counts, whatever its error code.
                if (e is System.Net.Sockets.SocketException) return true;
                // HttpClient wraps a downed connection in an AggregateException with exactly that.
                if (e is AggregateException agg && agg.InnerExceptions.Count == 1
                    && IsNoConnection(agg.InnerExceptions[0])) return true;
            }
            // Reached only when no link matched, for example for an HTTP protocol or response
            // error.
            return false;
        }

        /// <summary>
        /// Thrown by Upload so callers can tell an unreachable server from a rejection by exception
        /// type.
        /// </summary>
        public sealed class NoConnectionException : Exception
        {
            public NoConnectionException(Exception inner) : base("no connection", inner) { }
        }
    }

    /// <summary>
    /// Enumerates Winsock providers (name-space providers and protocol providers - the DLLs that LSP-style
    /// spyware hides in). Keys live under
    /// HKLM\SYSTEM\CurrentControlSet\Services\WinSock2\Parameters. On 64-bit Windows the registry
    /// is opened in its 64-bit view (RegistryView.Registry64); both the Catalog_Entries64 and the
    /// Catalog_Entries catalogues are read.
    /// For protocol providers the display name is under
    ///   Protocol_Catalog9\Catalog_Entries64\{sub}\PackedCatalogItem (REG_BINARY)
    /// - a fixed layout: a NUL-terminated ANSI library path, then the UTF-16
    /// display name at offset 376. Name-space providers carry theirs in a DisplayString value,
    /// which may be an "@path,-id" indirect string - both are handled.
    /// A provider appears as, e.g.
    ///   "Winsock protocol: http - L:\...\hakjoaekegb.dll"
    /// </summary>
    public static class WinsockCatalog
    {
        /// <summary>
        /// Base of every key path Read builds; ReadThisPc removes its hive prefix before opening a
        /// key.
        /// </summary>
        public const string Root = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\WinSock2\Parameters";

        // Layout of the PackedCatalogItem value.
        public const int PathBytes = 260;
        /// <summary>
        /// The library path is read from the first PathBytes bytes, and the UTF-16 name starts at
        /// ProtocolNameOffset.
        /// </summary>
        public const int ProtocolNameOffset = 376;
        public const int ProtocolNameChars = 256;

        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int SHLoadIndirectString(string source, System.Text.StringBuilder output, int outputSize, IntPtr reserved);

        /// <summary>
        /// Reads the library path and the UTF-16 display name out of a PackedCatalogItem.
        /// Returns false for anything that isn't long enough to be the format at all.
        /// </summary>
        public static bool ParsePackedCatalogItem(byte[] data, out string libraryPath, out string protocolName)
        {
            libraryPath = null;
            protocolName = null;
            // At least 378 bytes are required, so that one UTF-16 character fits after the name
            // offset; missing or shorter data leaves both outputs null.
            if (data == null || data.Length < ProtocolNameOffset + 2) return false;

            int end = 0;
            while (end < PathBytes && end < data.Length && data[end] != 0) end++;
            // The path ends at the first zero byte or after 260 bytes, whichever comes first, and
            // is decoded with the system ANSI code page.
            libraryPath = System.Text.Encoding.Default.GetString(data, 0, end).Trim();

            // The name scan never reads past 888 bytes or past the end of the data.
            int area = System.Math.Min(data.Length, 888);
            int count = ProtocolNameOffset;
            while (count + 1 < area && (data[count] != 0 || data[count + 1] != 0)) count += 2;
            // Decodes whole two-byte units up to the first 0x0000 pair. For example, 68 00 74 00
            // 74 00 70 00 00 00 at offset 376 gives http, and a zero pair right at the offset
            // gives an empty name.
            protocolName = System.Text.Encoding.Unicode.GetString(data, ProtocolNameOffset, count - ProtocolNameOffset).Trim();
            return true;
        }

        /// <summary>
        /// Turns a stored display string into something readable. It may be a plain name or an
        /// indirect-string reference "@path,-id" - the latter is resolved, and if even that
        /// fails we fall back to the DLL name rather than showing the raw reference.
        /// </summary>
        public static string DisplayName(string raw, Func<string, string> indirect)
        {
            // Blank input gives null, which Read later replaces with the entry's Id.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var s = raw.Trim();
            // Anything not starting with @ is returned trimmed as a plain name.
            if (!s.StartsWith("@")) return s;

            string resolved = null;
            // A missing resolver, or one that throws, falls through to the file-name fallback.
            try { resolved = indirect != null ? indirect(s) : null; } catch { }
            // A result that still starts with @ counts as unresolved.
            if (!string.IsNullOrWhiteSpace(resolved) && !resolved.StartsWith("@")) return resolved.Trim();

            // Takes the text between @ and the first comma; for example, @C:\x\lib.dll,-5 gives
            // lib.dll.
            var file = s.Substring(1).Split(',')[0];
            // If GetFileName throws on invalid path characters, the raw path part is shown
            // instead.
            try { return System.IO.Path.GetFileName(file); } catch { return file; }
        }

        /// <summary>
        /// One provider as read: Key is the full registry path, Id the subkey name, and IsNameSpace
        /// separates name-space providers from protocol providers.
        /// </summary>
        public sealed class Entry
        {
            public string Name { get; set; }
            public string LibraryPath { get; set; }
            public string Key { get; set; }
            public string Id { get; set; }
            public bool IsNameSpace { get; set; }
        }

        /// <summary>
        /// The registry hives and value shapes this reads, behind delegates so the parsing can be
        /// exercised without touching the real HKLM (and so it is testable at all - the public
        /// <see cref="ReadThisPc"/> is Windows-only). <paramref name="subKeys"/> takes a full key path.
        /// </summary>
        public static List<Entry> Read(Func<string, IEnumerable<string>> subKeys,
                                        Func<string, string, object> value, Func<string, string> indirect)
        {
            // Results keep read order: name-space providers from the 64-bit view, then from the
            // other view, then protocol providers in the same view order.
            var entries = new List<Entry>();
            // The duplicate key is kind plus name plus library path, compared case-insensitively.
            // The same DLL under the same name in both views keeps the Key and Id of the 64-bit
            // view, because that view is read first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<Entry> add = e =>
            {
                // An empty name is replaced by the subkey Id before the duplicate check, so the Id
                // becomes part of the key.
                if (string.IsNullOrWhiteSpace(e.Name)) e.Name = e.Id;
                // The same provider may appear in both catalogue views; it is listed once.
                if (!seen.Add((e.IsNameSpace ? "ns|" : "p|") + e.Name + "|" + e.LibraryPath)) return;
                entries.Add(e);
            };

            // Both catalogue views, 64-bit first.
            foreach (var arch in new[] { "Catalog_Entries64", "Catalog_Entries" })
            {
                var nsRoot = $@"{Root}\NameSpace_Catalog5\{arch}";
                // A failing or null subkey list yields no entries for this view rather than
                // stopping the read.
                foreach (var sub in Safe(() => subKeys(nsRoot)))
                {
                    var key = nsRoot + "\\" + sub;
                    // A value of another type becomes null through the as-cast.
                    var libraryPath = Safe(() => value(key, "LibraryPath")) as string;
                    // The display name may be plain or an indirect-string reference.
                    var displayString = DisplayName(Safe(() => value(key, "DisplayString")) as string, indirect);
                    add(new Entry
                    {
                        Id = sub, Key = key,
                        LibraryPath = libraryPath,
                        Name = displayString,
                        IsNameSpace = true
                    });
                }
            }

            foreach (var arch in new[] { "Catalog_Entries64", "Catalog_Entries" })
            {
                var pcRoot = $@"{Root}\Protocol_Catalog9\{arch}";
                foreach (var sub in Safe(() => subKeys(pcRoot)))
                {
                    var key = pcRoot + "\\" + sub;
                    // A missing value, or one that is not a byte array, becomes null and is
                    // rejected by the parse.
                    var blob = Safe(() => value(key, "PackedCatalogItem")) as byte[];
                    string libraryPath, protocolName;
                    // An unparsable blob drops the protocol entry entirely, whereas name-space
                    // entries are always added.
                    if (!ParsePackedCatalogItem(blob, out libraryPath, out protocolName)) continue;
                    add(new Entry
                    {
                        Id = sub, Key = key,
                        LibraryPath = libraryPath,
                        // Normal providers carry the name only in the packed blob ...
                        Name = DisplayName(protocolName, indirect),
                        IsNameSpace = false
                    });
                }
            }
            return entries;
        }

        /// <summary>
        /// Builds one SystemItem per entry, labelled like Winsock protocol: http - path. Key, Id
        /// and the expanded path go to the SystemItem constructor, and the entry's name becomes
        /// DisplayName.
        /// </summary>
        public static List<SystemItem> ToItems(IEnumerable<Entry> entries, Func<string, string> expand)
        {
            return entries.Select(e =>
            {
                // Environment variables are expanded; a missing path becomes an empty string.
                var path = !string.IsNullOrEmpty(e.LibraryPath) ? (expand?.Invoke(e.LibraryPath) ?? e.LibraryPath) : "";
                // If expand returns null, the unexpanded path is kept; a missing library path
                // shows as an empty string after the dash.
                var item = new SystemItem(
                    "Winsock " + (e.IsNameSpace ? "name space" : "protocol") + ": " + e.Name + " - " + path,
                    e.Key, e.Id, path, Services.Definitions.SystemItemType.WinsockLSP);
                item.DisplayName = e.Name;
                return item;
            }).ToList();
        }

        /// <summary>
        /// Null on any exception; registry values may be missing or unreadable.
        /// </summary>
        static T Safe<T>(Func<T> f) where T : class { try { return f(); } catch { return null; } }

        /// <summary>
        /// Never returns null, so the loops in Read need no null check.
        /// </summary>
        static IEnumerable<string> Safe(Func<IEnumerable<string>> f) { try { return f() ?? Enumerable.Empty<string>(); } catch { return Enumerable.Empty<string>(); } }

        public static string LoadIndirect(string s)
        {
            try
            {
                var sb = new System.Text.StringBuilder(1024);
                return SHLoadIndirectString(s, sb, sb.Capacity, IntPtr.Zero) == 0 ? sb.ToString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the registered providers of this computer.
        /// </summary>
        public static List<SystemItem> ReadThisPc()
        {
            // The 64-bit registry view on a 64-bit OS, the default view otherwise.
            RegistryKey open(string full)
            {
                // The hive prefix is cut from the full path, so Root opens as
                // SYSTEM\CurrentControlSet\Services\WinSock2\Parameters. A missing key gives null,
                // and the caller disposes the returned key.
                using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                    return b.OpenSubKey(full.Substring(@"HKEY_LOCAL_MACHINE\".Length));
            }
            // Each delegate call opens and closes its own key. Values are read without expanding
            // REG_EXPAND_SZ, so expansion happens once, in ToItems. A missing key gives no subkeys
            // and null values.
            return ToItems(Read(k => { using (var rk = open(k)) return rk?.GetSubKeyNames() ?? new string[0]; },
                                (k, n) => { using (var rk = open(k)) return rk?.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames); },
                                LoadIndirect),
                           System.Environment.ExpandEnvironmentVariables);
        }
    }
}
