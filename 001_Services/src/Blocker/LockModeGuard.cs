/*
 * Lock Mode for the Spyware Blocker: while it is on, only programs on the lock list run, and the
 * blocker asks about everything else. The switch and the list live in Blocker\lockmode.json under
 * the data folder as {"On":..., "AllowedHashes":[...]}, the two names ProtectionChanges reads when
 * it decides whether a write weakens protection. The file is believed only when DataTrust trusts
 * it; a missing or untrusted file reads as the default, Lock Mode off. On re-reads the file when it
 * has changed, so a guard held by the service follows a switch made in another process. The lock
 * list holds SHA-256 hashes, so a program replaced at the same path is asked about again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Services.TrustRating;
using Services.Utils;
using Services.Admin;

namespace Services.Blocker
{
    /// <summary>
    /// Lock Mode's switch and its list of programs allowed to run, read from and written to the
    /// protected settings file.
    /// </summary>
    public class LockModeGuard
    {
        /// <summary>What the file holds. Extra fields say why and when Lock Mode was last turned off.</summary>
        private class State
        {
            public bool On;
            public List<string> AllowedHashes = new List<string>();
            public string OffReason;
            public DateTime? OffUtc;
        }

        /// <summary>
        /// Guards the state and the hash cache: the service decides launches on one thread while
        /// alert answers arrive on another.
        /// </summary>
        private readonly object _gate = new object();
        private readonly string _file = Path.Combine(DataTrust.DataRoot(), "Blocker", "lockmode.json");
        private State _state = new State();
        /// <summary>
        /// Write-time ticks XOR length of the file last read; -1 forces the next read.
        /// </summary>
        private long _stamp = -1;
        /// <summary>
        /// Hashes by path, write time and length, so a program launched again isn't hashed again.
        /// </summary>
        private readonly Dictionary<string, string> _hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private const int MaxCachedHashes = 512;

        /// <summary>
        /// Programs that run whatever they are given. Windows' own copies still run in Lock Mode, but
        /// only when the command line names no script, or a script that may run.
        /// </summary>
        private static readonly HashSet<string> ScriptHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe",
        };
        private static readonly Regex ScriptFile = new Regex(@"(?:""([^""]+\.(?:ps1|psm1|vbs|vbe|js|jse|wsf|wsh|hta))""|([^\s""]+\.(?:ps1|psm1|vbs|vbe|js|jse|wsf|wsh|hta)))(?=[\s""]|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Code given on the command line instead of in a file: PowerShell's command and encoded
        /// command switches, and the addresses and inline scripts mshta accepts.
        /// </summary>
        private static readonly Regex InlineCode = new Regex(@"(^|\s)[-/](c|command|e|ec|en|enc|encodedcommand)\b|https?:|javascript:|vbscript:|about:", RegexOptions.IgnoreCase);

        public LockModeGuard()
        {
            Load();
        }

        /// <summary>Whether Lock Mode is on, as the settings file says now.</summary>
        public bool On
        {
            get
            {
                lock (_gate)
                {
                    if (Stamp() != _stamp) Read();
                    return _state.On;
                }
            }
        }

        /// <summary>Reads the settings file again and returns this guard, so a caller can ask <c>Load().On</c>.</summary>
        public LockModeGuard Load()
        {
            lock (_gate) Read();
            return this;
        }

        /// <summary>
        /// Whether this launch may go ahead without asking. Always true while Lock Mode is off.
        /// With it on, Windows' own signed programs run, script hosts only with a script that may
        /// run, and every other program only when its hash is on the lock list.
        /// </summary>
        public bool MayRun(string path, TrustLevel trust, string publisher, string commandLine)
        {
            if (!On || string.IsNullOrEmpty(path)) return true;
            if (IsWindowsOwn(path, trust, publisher))
                return !ScriptHosts.Contains(Path.GetFileName(path)) || ScriptMayRun(commandLine);
            return IsListed(path);
        }

        /// <summary>Adds the program's hash to the lock list and saves it. Throws when the file can't be read or saved.</summary>
        public void Allow(string path)
        {
            var hash = Hash(path);
            lock (_gate)
            {
                Read();
                if (_state.AllowedHashes.Contains(hash, StringComparer.OrdinalIgnoreCase)) return;
                _state.AllowedHashes.Add(hash);
                Save();
            }
        }

        /// <summary>Turns Lock Mode off and saves it, recording why. The lock list is kept for next time.</summary>
        public void TurnOff(string reason)
        {
            lock (_gate)
            {
                Read();
                _state.On = false;
                _state.OffReason = reason;
                _state.OffUtc = DateTime.UtcNow;
                Save();
            }
        }

        // ------------------------------------------------------------------ rules

        /// <summary>
        /// Signed by Microsoft (or a system process) and inside the Windows folder. The trailing
        /// backslash keeps a sibling such as "C:\Windows2" out.
        /// </summary>
        private static bool IsWindowsOwn(string path, TrustLevel trust, string publisher)
        {
            if (trust != TrustLevel.Safe && trust != TrustLevel.System) return false;
            if (trust == TrustLevel.Safe && !(publisher ?? "").StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) return false;
            return InFolder(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        }

        /// <summary>
        /// A named script runs when it sits in the Windows folder or its hash is listed. With no
        /// script named, the host runs unless the command line carries code of its own.
        /// </summary>
        private bool ScriptMayRun(string commandLine)
        {
            var m = ScriptFile.Match(commandLine ?? "");
            if (m.Success)
            {
                var script = Environment.ExpandEnvironmentVariables(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                return InFolder(script, Environment.GetFolderPath(Environment.SpecialFolder.Windows)) || IsListed(script);
            }
            return !InlineCode.IsMatch(commandLine ?? "");
        }

        private static bool InFolder(string path, string folder)
        {
            try
            {
                return !string.IsNullOrEmpty(folder)
                    && Path.GetFullPath(path).StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>A file that can't be read or hashed is not on the list.</summary>
        private bool IsListed(string path)
        {
            string hash;
            try { hash = CachedHash(path); } catch (Exception) { return false; }
            lock (_gate) return _state.AllowedHashes.Contains(hash, StringComparer.OrdinalIgnoreCase);
        }

        private string CachedHash(string path)
        {
            var fi = new FileInfo(path);
            var key = fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
            lock (_gate)
                if (_hashes.TryGetValue(key, out var known)) return known;
            var hash = Hash(path);
            lock (_gate)
            {
                if (_hashes.Count >= MaxCachedHashes) _hashes.Clear();
                _hashes[key] = hash;
            }
            return hash;
        }

        /// <summary>
        /// SHA-256 as lowercase hex. Shared read, write and delete let a running program's file be
        /// hashed.
        /// </summary>
        private static string Hash(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
        }

        // ------------------------------------------------------------------ file

        /// <summary>Changes when the file is written, created or removed; 0 when it is missing.</summary>
        private long Stamp()
        {
            try
            {
                var f = new FileInfo(_file);
                return f.Exists ? (f.LastWriteTimeUtc.Ticks ^ f.Length) : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Called under the gate. A missing, untrusted or unreadable file, or one holding JSON null,
        /// gives the default state, Lock Mode off with an empty list.
        /// </summary>
        private void Read()
        {
            _stamp = Stamp();
            var s = new State();
            try
            {
                if (File.Exists(_file) && DataTrust.IsTrusted(_file))
                    s = JsonConvert.DeserializeObject<State>(File.ReadAllText(_file)) ?? new State();
            }
            catch (Exception) { s = new State(); }
            if (s.AllowedHashes == null) s.AllowedHashes = new List<string>();
            _state = s;
        }

        /// <summary>
        /// Called under the gate. Goes through DataFiles like the blocker's other files, so a write
        /// that weakens protection is checked there.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            DataFiles.WriteAllText(_file, JsonConvert.SerializeObject(_state, Formatting.Indented));
            _stamp = Stamp();
        }
    }
}
