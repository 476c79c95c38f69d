/*
 * Converts a raw launch value into the existing file it runs, and lists every program a command
 * line leads to. ResolveEnv bundles each outside lookup as a replaceable delegate: existence,
 * variable expansion, long-name conversion, App Paths, search directories and alias following.
 * ResolveEnv.Default holds the real Windows versions. Resolve unwraps URLs and expands variables,
 * splits the line with Split and finds the program with Locate, then swaps a rundll32 host for its
 * payload or an alias for its target. LaunchTargets follows the same Split-then-Locate path but
 * keeps the host, adds its payload and recurses through cmd /c and /k; both recursions stop beyond
 * depth 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Services.SoftwareUpdater;

namespace Services.TrustRating
{
    /// <summary>
    /// Environment the resolver works against (injectable, so a caller can replace
    /// each lookup).
    /// </summary>
    public sealed class ResolveEnv
    {
        /// <summary>
        /// Null, empty or unreadable paths give false instead of an exception, so a malformed
        /// candidate simply counts as missing.
        /// </summary>
        public Func<string, bool> FileExists { get; set; } = SafeExists;
        public Func<string, string> Expand { get; set; } = Environment.ExpandEnvironmentVariables;
        /// <summary>Turns an 8.3 short name (e.g. PROGRA~1) back into its long form, so a
        /// publisher lookup can see what the name stands for. Unchanged when unavailable.</summary>
        public Func<string, string> LongPath { get; set; } = NativeLongPath;
        /// <summary>
        /// Given a bare file name, returns the App Paths default value or null; Locate consults it
        /// before the search directories.
        /// </summary>
        public Func<string, string> AppPath { get; set; } = RegistryAppPath;
        /// <summary>
        /// Invoked afresh for every Locate candidate, so the directory list is rebuilt from PATH
        /// each time.
        /// </summary>
        public Func<IEnumerable<string>> SearchDirs { get; set; } = DefaultSearchDirs;
        /// <summary>
        /// Returns null for anything that is not an execution alias, and Resolve then keeps the
        /// located path.
        /// </summary>
        public Func<string, string> AliasTarget { get; set; } = AppExecLink.TargetOf;
        /// <summary>
        /// Shared by every call that passes no env, so assigning one of its properties changes
        /// resolution for all of those callers.
        /// </summary>
        public static readonly ResolveEnv Default = new ResolveEnv();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

        private static bool SafeExists(string p)
        {
            try { return !string.IsNullOrEmpty(p) && File.Exists(p); }
            catch { return false; }
        }

        private static string NativeLongPath(string p)
        {
            // Only a name containing a tilde can be an 8.3 short name, so every other name is
            // returned without a system call.
            if (string.IsNullOrEmpty(p) || p.IndexOf('~') < 0) return p;
            try
            {
                var sb = new StringBuilder(1024);
                var r = GetLongPathName(p, sb, (uint)sb.Capacity);
                // GetLongPathName returns 0 on failure and the required size when the buffer is
                // too small, and both cases fall back to the input. For example, r = 1500 with a
                // 1024-character buffer returns p unchanged.
                return r > 0 && r < (uint)sb.Capacity ? sb.ToString() : p;
            }
            catch { return p; }
        }

        private static string RegistryAppPath(string name)
        {
            // A name containing a slash is a path, not an App Paths key name, so it is rejected
            // before any registry read.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '\\', '/' }) >= 0) return null;
            // The per-user hive is read first, so a current-user entry wins over a machine-wide
            // one.
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name))
                    {
                        // The program path is the key's unnamed default value; quotes are stripped
                        // and variables expanded before it is returned.
                        var v = k?.GetValue("") as string;
                        if (!string.IsNullOrWhiteSpace(v)) return Environment.ExpandEnvironmentVariables(v.Trim().Trim('"'));
                    }
                }
                catch { }
            }
            // Reached when neither hive has a usable entry; a registry error in one hive only
            // skips that hive.
            return null;
        }

        private static IEnumerable<string> DefaultSearchDirs()
        {
            // The system and Windows directories come first and PATH entries follow in order;
            // Distinct keeps first occurrences, so the order is the search priority.
            var dirs = new List<string> { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) };
            try
            {
                foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                    if (!string.IsNullOrWhiteSpace(d)) dirs.Add(Environment.ExpandEnvironmentVariables(d.Trim().Trim('"')));
            }
            catch { }
            return dirs.Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Turns a raw value (command line, DLL reference, res:// or file: URL) into the path
    /// of the file it runs, so the trust-rating machinery can inspect that file.
    ///
    /// Every step is deliberately conservative: only paths that actually exist on disk are
    /// returned, so an argument can never be mistaken for a file.
    /// </summary>
    public static class TargetResolver
    {
        /// <summary>
        /// Used only by Split's fallback, when no leading run of words names an existing file, to
        /// guess where the program name ends.
        /// </summary>
        private static readonly string[] ProgramExts =
            { ".exe", ".dll", ".com", ".bat", ".cmd", ".scr", ".vbs", ".js", ".ps1", ".cpl", ".ocx", ".sys" };

        /// <summary>Hosts whose argument is a DLL/class that must be inspected, whatever its name.</summary>
        private static readonly string[] Hosts = { "rundll32.exe" };
        /// <summary>
        /// These three host lists are consulted only by LaunchTargets; Resolve follows only the
        /// rundll32 entry in Hosts.
        /// </summary>
        private static readonly string[] ScriptHosts = { "wscript.exe", "cscript.exe" };
        private static readonly string[] ShellHosts = { "cmd.exe" };
        private static readonly string[] PowerShellHosts = { "powershell.exe", "pwsh.exe" };

        /// <summary>Resolves a raw value to the file it runs, or null when nothing exists.</summary>
        public static string Resolve(string value, ResolveEnv env = null)
        {
            return Resolve(value, env ?? ResolveEnv.Default, 0);
        }

        /// <summary>
        /// depth counts payload hops through rundll32; past two it returns null, which bounds
        /// chains such as rundll32 naming rundll32.
        /// </summary>
        private static string Resolve(string value, ResolveEnv env, int depth)
        {
            if (string.IsNullOrWhiteSpace(value) || depth > 2) return null;
            var v = value.Trim();

            // Unwrap res:// and file: URLs to the file they name.
            if (v.StartsWith("res://", StringComparison.OrdinalIgnoreCase)) v = ResFile(v);
            else if (v.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) v = FileUrl(v);
            if (string.IsNullOrWhiteSpace(v)) return null;

            // Expansion runs after URL unwrapping, so a %VAR% that was percent-escaped inside a
            // URL is expanded too.
            v = SafeExpand(env, v).Trim();
            string file, rest;
            Split(v, env, out file, out rest);
            if (string.IsNullOrWhiteSpace(file)) return null;

            // Locate returns null unless the file exists, so an unfindable program ends the whole
            // resolution here.
            var resolved = Locate(file, env);
            if (resolved == null) return null;

            // Hosts don't prove anything about their payload's publisher: rundll32 is signed by
            // Microsoft, but runs whatever DLL it is given. Report the DLL, not the host, so the
            // thing that actually runs gets rated.
            var name = Path.GetFileName(resolved);
            if (Hosts.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                // For rundll32 "C:\x\a.dll",Entry the payload is C:\x\a.dll, which then goes
                // through the whole pipeline again, including search directories and alias
                // following.
                var payload = HostTarget(rest);
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    // When the payload cannot be located, this yields null rather than the host's
                    // path.
                    return Resolve(payload, env, depth + 1);
                }
                // A host with no parseable argument is reported as itself.
                return resolved;
            }

            // An App execution alias is a reparse point that records the executable it
            // launches; report that executable rather than the alias.
            string followed = null;
            // A missing or throwing alias lookup is treated as "not an alias".
            try { followed = env.AliasTarget?.Invoke(resolved); } catch { }
            if (!string.IsNullOrWhiteSpace(followed)) return followed;

            return resolved;
        }

        /// <summary>Unwraps a packaged "res://file.dll/101" reference to the file it names.</summary>
        public static string ResFile(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            var v = url.Trim();
            if (v.StartsWith("res://", StringComparison.OrdinalIgnoreCase)) v = v.Substring(6);
            v = Unescape(v);
            // strip the resource id: "file.dll/101" or "file.dll/#876"
            var slash = v.IndexOf('/', Math.Max(0, v.LastIndexOf('\\')));
            if (slash > 0) v = v.Substring(0, slash);
            return v.Trim();
        }

        private static string FileUrl(string url)
        {
            var v = url.Trim();
            v = v.Substring(5);
            var unc = v.StartsWith("//") && !v.StartsWith("///");
            v = v.TrimStart('/');
            if (unc && !(v.Length > 1 && v[1] == ':')) v = "//" + v;
            return Unescape(v).Replace('/', '\\');
        }

        private static string Unescape(string s)
        {
            // Any failure returns the input unchanged.
            try { return Uri.UnescapeDataString(s); }
            catch { return s; }
        }

        private static string SafeExpand(ResolveEnv env, string s)
        {
            // A null Expand delegate, a null result or a throw all leave the text as it was.
            try { return env.Expand?.Invoke(s) ?? s; }
            catch { return s; }
        }

        /// <summary>
        /// Splits <c>"C:\dir\app.exe" /switch arg</c> into its program and the rest.
        ///
        /// Unquoted Windows paths contain spaces ("C:\Program Files\Some App\…"), so
        /// splitting on the first space would locate nothing; instead we return the shortest
        /// leading run of words that locates an existing file.  <paramref name="rest"/> is what
        /// follows, for hosts that need their first argument.
        /// </summary>
        public static void Split(string commandLine, ResolveEnv env, out string file, out string rest)
        {
            // These defaults are what empty or whitespace-only input returns.
            file = null;
            rest = "";
            var v = (commandLine ?? "").Trim();
            if (v.Length == 0) return;

            // Quoted form: the quotes already delimit the path, so this is unambiguous —
            // we don't need to test anything.
            if (v[0] == '"')
            {
                var close = v.IndexOf('"', 1);
                // An unterminated quote makes everything after it the file, with an empty rest.
                if (close < 0) { file = v.Substring(1); return; }
                file = v.Substring(1, close - 1);
                // "C:\a b\x.exe" -y gives file C:\a b\x.exe and rest -y.
                rest = v.Substring(close + 1).Trim();
                return;
            }

            // Only single spaces separate words, so doubled spaces yield empty words that the
            // joins below put back, and tabs stay inside words.
            var words = v.Split(' ');

            // 1) The shortest run of leading words that names an existing file.
            for (int n = 1; n <= words.Length; n++)
            {
                // For C:\Program Files\App\app.exe -x, n = 1 tries C:\Program, and n = 2 finds
                // C:\Program Files\App\app.exe, leaving rest -x.
                var candidate = string.Join(" ", words, 0, n).Trim();
                if (candidate.Length == 0) continue;
                // Each candidate costs a full Locate, meaning App Paths plus every search
                // directory, for each of up to two name forms.
                if (Locate(candidate, env) == null) continue;
                file = candidate;
                rest = string.Join(" ", words, n, words.Length - n).Trim();
                return;
            }

            // 2) No existing file. Cut at the earliest known program extension that ends a word,
            //    so the rest of the line is left as the arguments.
            var lower = v.ToLowerInvariant();
            int start = -1;
            string ext = null;
            foreach (var e in ProgramExts)
            {
                int idx = lower.IndexOf(e, StringComparison.Ordinal);
                // Keep only a genuine extension, not a component that merely contains ".sys"/".js" etc.
                while (idx > 0 && idx + e.Length < lower.Length && !IsBreak(lower[idx + e.Length])) idx = lower.IndexOf(e, idx + 1, StringComparison.Ordinal);
                // An index of 0 is also rejected, since no file name would precede the extension.
                if (idx <= 0) continue;
                // The earliest match across all extensions wins, so in C:\x\setup.exe /i a.dll the
                // .exe cut is chosen over the .dll one.
                if (start < 0 || idx < start) { start = idx; ext = e; }
            }
            if (start > 0)
            {
                // The file ends right after the extension, unverified; Resolve and LaunchTargets
                // then run it through Locate.
                file = v.Substring(0, start + ext.Length);
                rest = v.Substring(start + ext.Length).Trim();
                return;
            }

            // Last resort: the first word. The n = 1 loop pass already found it missing, so Locate
            // rejects it again downstream.
            file = words[0];
            rest = string.Join(" ", words, 1, words.Length - 1).Trim();
        }

        // A program extension ends at whitespace, a quote, a slash or a comma.
        private static bool IsBreak(char c)
        {
            // Tab counts as a break here even though Split itself only separates words at spaces.
            return c == ' ' || c == '\t' || c == '"' || c == '/' || c == ',';
        }

        /// <summary>All distinct programs a command line can lead to (host's payload plus its own).</summary>
        public static List<string> LaunchTargets(string commandLine, ResolveEnv env = null)
        {
            return LaunchTargets(commandLine, env ?? ResolveEnv.Default, 0);
        }

        private static List<string> LaunchTargets(string commandLine, ResolveEnv env, int depth)
        {
            // Any exception below is swallowed, and whatever was collected up to that point,
            // possibly nothing, is returned.
            var list = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(commandLine) || depth > 2) return list;
                string file, rest;
                Split(SafeExpand(env, commandLine.Trim()).Trim(), env, out file, out rest);
                var resolved = string.IsNullOrWhiteSpace(file) ? null : Locate(file, env);
                if (resolved == null) return list;
                // The host itself is always the first entry, so it is rated alongside its payload.
                list.Add(resolved);
                var name = Path.GetFileName(resolved);

                // A host doesn't prove anything about its payload's publisher — rundll32 is Microsoft-signed
                // but runs whatever DLL is named after it. Add the payload too, so a "host" entry can't
                // launder an unknown binary. (A host fed no parseable payload gets just its own name.)
                string payload = null;
                // Each host family names its payload differently: rundll32 uses "dll,Entry",
                // regsvr32, the script hosts and mshta take their first non-switch argument, and
                // PowerShell uses its script file.
                if (Hosts.Contains(name, StringComparer.OrdinalIgnoreCase)) payload = HostTarget(rest);
                else if (string.Equals(name, "regsvr32.exe", StringComparison.OrdinalIgnoreCase)
                      || ScriptHosts.Contains(name, StringComparer.OrdinalIgnoreCase)
                      || string.Equals(name, "mshta.exe", StringComparison.OrdinalIgnoreCase)) payload = FirstNonSwitch(rest);
                else if (PowerShellHosts.Contains(name, StringComparer.OrdinalIgnoreCase)) payload = PowerShellFile(rest);
                else if (ShellHosts.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    // cmd /c|/k runs one command: take what that command launches as well.
                    var ic = rest.IndexOf("/c ", StringComparison.OrdinalIgnoreCase);
                    var ik = rest.IndexOf("/k ", StringComparison.OrdinalIgnoreCase);
                    var tail = ik >= 0 && (ic < 0 || ik < ic) ? AfterSwitch(rest, "/k") : AfterSwitch(rest, "/c");
                    if (tail != null)
                    {
                        // Recursion handles nested shells: depths 0, 1 and 2 are expanded, and a
                        // fourth nested cmd returns an empty list.
                        var inner = LaunchTargets(tail, env, depth + 1);
                        foreach (var t in inner)
                            if (!list.Contains(t, StringComparer.OrdinalIgnoreCase)) list.Add(t);
                    }
                    return list;                                   // that command IS what the shell launches
                }

                // A payload containing "://", such as a URL given to mshta, names no local file
                // and is skipped.
                if (!string.IsNullOrWhiteSpace(payload) && !payload.Contains("://"))
                {
                    // The payload is located directly, without host handling of its own, so a
                    // payload that is itself a host is not followed further.
                    var p = Locate(payload, env);
                    if (p != null && !list.Contains(p, StringComparer.OrdinalIgnoreCase)) list.Add(p);
                }
            }
            catch { }
            return list;
        }

        /// <summary>First token that is not a switch: regsvr32 /s "C:\x\y.dll" → C:\x\y.dll.</summary>
        public static string FirstNonSwitch(string args)
        {
            var rest = (args ?? "").Trim();
            while (rest.Length > 0)
            {
                string tok, after;
                if (rest[0] == '"')
                {
                    var cl = rest.IndexOf('"', 1);
                    // An unterminated quote takes the rest of the line as the token and ends the
                    // scan afterwards.
                    tok = cl > 0 ? rest.Substring(1, cl - 1) : rest.Substring(1);
                    after = cl > 0 ? rest.Substring(cl + 1) : "";
                }
                else
                {
                    var sp = rest.IndexOf(' ');
                    tok = sp > 0 ? rest.Substring(0, sp) : rest;
                    // after keeps its leading space, which the Trim at the bottom of the loop
                    // removes.
                    after = sp > 0 ? rest.Substring(sp) : "";
                }
                // Tokens starting with / or - are switches, and an empty quoted token is skipped
                // too. regsvr32 /s /n "C:\x\y.dll" skips /s and /n and returns C:\x\y.dll.
                if (!tok.StartsWith("/") && !tok.StartsWith("-") && tok.Length > 0) return tok;
                rest = after.Trim();
            }
            // Only switches, or no arguments at all.
            return null;
        }

        /// <summary>Text after a cmd.exe switch, with one layer of outer quotes removed.</summary>
        private static string AfterSwitch(string args, string sw)
        {
            var a = args ?? "";
            // Case-insensitive, so /C matches too, but only when a space follows the switch.
            var i = a.IndexOf(sw + " ", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            var tail = a.Substring(i + sw.Length).Trim();
            // unwrap ONE layer of outer quotes: cmd /c "x.exe arg" hides its command inside the
            // quotes, which would otherwise be taken for a single file path.
            if (tail.Length > 1 && tail[0] == '"' && tail[tail.Length - 1] == '"'
                && tail.IndexOf('"', 1) == tail.Length - 1) tail = tail.Substring(1, tail.Length - 2);
            // An empty tail counts as no command.
            return tail.Length > 0 ? tail : null;
        }

        /// <summary>
        /// The script a PowerShell call runs: the argument of <c>-File</c> / <c>-f</c>, or a first
        /// non-switch argument that is itself a .ps1 file.
        /// </summary>
        private static string PowerShellFile(string args)
        {
            // The leading space lets a flag at the very start match the space-bounded patterns
            // below.
            var a = " " + (args ?? "").Trim();
            // Only these exact spellings match, compared ordinally and in this order. For
            // -NoProfile -File "C:\s\a.ps1" -x the text after " -File " is passed to
            // FirstNonSwitch, which returns C:\s\a.ps1.
            foreach (var flag in new[] { " -File ", " -file ", " -f ", " -F " })
            {
                int i = a.IndexOf(flag, StringComparison.Ordinal);
                if (i >= 0) return FirstNonSwitch(a.Substring(i + flag.Length));
            }
            var fns = FirstNonSwitch(args);
            // Without a flag, only a first non-switch argument ending in .ps1 counts, so -Command
            // Get-Item yields null.
            return fns != null && fns.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) ? fns : null;
        }

        /// <summary>The payload of rundll32-style hosts: everything up to the first comma / space / quote.</summary>
        public static string HostTarget(string args)
        {
            var rest = (args ?? "").Trim();
            if (rest.Length == 0) return null;
            // A quoted payload is returned whole, so "C:\a b\x.dll",Entry gives C:\a b\x.dll.
            if (rest[0] == '"')
            {
                var close = rest.IndexOf('"', 1);
                return close > 0 ? rest.Substring(1, close - 1) : rest.Substring(1);
            }
            var comma = rest.IndexOf(',');
            // shell32.dll,Control_RunDLL x gives shell32.dll.
            if (comma > 0) return rest.Substring(0, comma).Trim();   // rundll32 style "dll,EntryPoint"
            var space = rest.IndexOf(' ');
            // With neither a comma nor a space, the whole argument is the payload.
            return space > 0 ? rest.Substring(0, space) : rest;
        }

        /// <summary>
        /// Locates a file the way Windows would (full path, else App Paths, then system dirs and $PATH),
        /// trying the bare name and then with .exe. Returns null unless it really exists.
        /// </summary>
        public static string Locate(string name, ResolveEnv env)
        {
            // A null env falls back to the shared default lookups.
            env = env ?? ResolveEnv.Default;
            var n = SafeExpand(env, (name ?? "").Trim().Trim('"')).Trim();
            if (n.Length == 0) return null;

            var candidates = new List<string> { n };
            string ext = null;
            try { ext = Path.GetExtension(n); }
            catch (Exception) { return null; }                 // invalid path chars ('>', '|', '?' …) — not a path
            // Only an extensionless name gets an .exe variant: notepad is tried as notepad, then
            // notepad.exe. A name like app.v2 has the extension .v2 and gets no variant.
            if (string.IsNullOrEmpty(ext)) candidates.Add(n + ".exe");

            bool rooted;
            // Rooted here means a drive path longer than two characters or a UNC path; a driveless
            // "\dir\x.exe" goes through the App Paths and directory search instead.
            try { rooted = Path.IsPathRooted(n) && (n.Length > 2 && n[1] == ':' || n.StartsWith(@"\\")); }
            catch (Exception) { return null; }

            // Each candidate is fully searched before the next. For notepad the order is App Paths
            // for notepad, every directory for notepad, then the same two steps for notepad.exe.
            foreach (var c in candidates)
            {
                // A fully-qualified path is authoritative: existence is the whole question.
                if (rooted) { if (!Exists(env, c)) continue; return Long(env, c); }

                // App Paths (ShellExecute/Process.Start resolution order).
                string app = null;
                try { app = env.AppPath?.Invoke(c); } catch { }
                if (!string.IsNullOrEmpty(app) && Exists(env, app)) return Long(env, app);

                // Directories are tried in SearchDirs order and the first existing match wins.
                foreach (var dir in env.SearchDirs?.Invoke() ?? Enumerable.Empty<string>())
                {
                    string p;
                    try { p = Path.Combine(dir, c); }
                    catch (Exception) { continue; }
                    if (Exists(env, p)) return Long(env, p);
                }
            }
            // Neither name form exists anywhere searched.
            return null;
        }

        /// <summary>
        /// A throwing or null FileExists delegate counts as "missing"; a throwing or null LongPath
        /// delegate leaves the path unchanged.
        /// </summary>
        private static bool Exists(ResolveEnv env, string p) { try { return env.FileExists(p); } catch { return false; } }
        private static string Long(ResolveEnv env, string p) { try { return env.LongPath?.Invoke(p) ?? p; } catch { return p; } }
    }
}
