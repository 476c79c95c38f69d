/*
 * Helpers behind the Bloatware tab that other tools share. ReadUserAssist decodes the current
 * user's UserAssist records (Explorer's count of programs started from the shell): the value names
 * are ROT13-encoded paths, some beginning with a known-folder id, and the data holds the last run
 * time as a FILETIME. SilentUninstall turns a program's uninstall strings into a command that runs
 * without questions: the quiet string when the program registered one, otherwise the silent form
 * of a Windows Installer, Inno Setup or NSIS uninstaller, and null for anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Services.Bloatware
{
    public class BloatwareService
    {
        private const string UserAssistKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

        /// <summary>
        /// The known-folder ids Explorer writes at the start of UserAssist paths, and the folders
        /// they stand for on this machine.
        /// </summary>
        private static readonly Dictionary<string, Func<string>> KnownFolders = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "{6D809377-6AF0-444B-8957-A3773F02200E}", () => Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) },
            { "{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}", () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) },
            { "{905E63B6-C1BF-494E-B29C-65B732D3D21A}", () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) },
            { "{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}", () => Environment.GetFolderPath(Environment.SpecialFolder.System) },
            { "{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}", () => Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) },
            { "{F38BF404-1D43-42F2-9305-67DE0B28FC23}", () => Environment.GetFolderPath(Environment.SpecialFolder.Windows) },
            { "{0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8}", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) },
            { "{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}", () => Environment.GetFolderPath(Environment.SpecialFolder.Programs) },
            { "{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}", () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
            { "{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}", () => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
            { "{62AB5D82-FDC1-4DC3-A9DD-070D1D495D97}", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) },
            { "{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", () => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) },
            { "{FDD39AD0-238F-46AF-ADB4-6C85480369C7}", () => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) },
            { "{374DE290-123F-4565-9164-39C4925E467B}", () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") },
        };

        /// <summary>
        /// Program path to the last time the user started it from the shell, in local time. Each
        /// path appears once, with its newest time; entries that are not paths (app ids, shell
        /// items) and entries with no time are left out. Empty when the records can't be read.
        /// </summary>
        public static Dictionary<string, DateTime> ReadUserAssist()
        {
            var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            using (var ua = Registry.CurrentUser.OpenSubKey(UserAssistKey))
            {
                if (ua == null) return result;
                foreach (var guid in ua.GetSubKeyNames())
                {
                    using (var count = ua.OpenSubKey(guid + "\\Count"))
                    {
                        if (count == null) continue;
                        foreach (var encoded in count.GetValueNames())
                        {
                            try
                            {
                                var path = ResolvePath(Rot13(encoded));
                                if (path == null) continue;
                                var when = LastRun(count.GetValue(encoded) as byte[]);
                                if (when == null) continue;
                                DateTime seen;
                                if (!result.TryGetValue(path, out seen) || seen < when.Value) result[path] = when.Value;
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The silent uninstall command as (program, arguments), or null when the uninstaller has
        /// no known silent form.
        /// </summary>
        public static Tuple<string, string> SilentUninstall(string uninstallString, string quietUninstallString)
        {
            // A quiet string is the program's own word on how to uninstall silently.
            if (!string.IsNullOrWhiteSpace(quietUninstallString))
                return Split(Environment.ExpandEnvironmentVariables(quietUninstallString.Trim()));
            if (string.IsNullOrWhiteSpace(uninstallString)) return null;
            var cmd = Split(Environment.ExpandEnvironmentVariables(uninstallString.Trim()));
            if (cmd == null) return null;
            // The program's file name, after the last backslash of its path.
            var exe = cmd.Item1.Substring(cmd.Item1.LastIndexOf('\\') + 1);

            // Windows Installer: the product code, removed with no interface and no restart. An
            // /I (install/repair) string is turned into the removal of the same product.
            if (exe.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) || exe.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
            {
                var code = Regex.Match(cmd.Item2, @"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}");
                return code.Success ? Tuple.Create("msiexec.exe", "/x " + code.Value + " /qn /norestart") : null;
            }
            // Inno Setup: unins000.exe and its numbered siblings.
            if (Regex.IsMatch(exe, @"^unins\d{3}\.exe$", RegexOptions.IgnoreCase))
                return Tuple.Create(cmd.Item1, Join(cmd.Item2, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"));
            // NSIS: uninst.exe, uninstall.exe and the like take /S.
            if (Regex.IsMatch(exe, @"^(uninst|uninstall|uninstaller)[\w\-. ]*\.exe$", RegexOptions.IgnoreCase))
                return Tuple.Create(cmd.Item1, Join(cmd.Item2, "/S"));
            return null;
        }

        /// <summary>The last-run FILETIME: at offset 60 in the 72-byte records, at offset 8 in the old 16-byte ones.</summary>
        private static DateTime? LastRun(byte[] data)
        {
            if (data == null) return null;
            long ft;
            if (data.Length >= 68) ft = BitConverter.ToInt64(data, 60);
            else if (data.Length >= 16) ft = BitConverter.ToInt64(data, 8);
            else return null;
            if (ft <= 0) return null;
            try { return DateTime.FromFileTimeUtc(ft).ToLocalTime(); }
            catch (Exception) { return null; }
        }

        /// <summary>A decoded name as a full path, or null when it isn't a file path.</summary>
        private static string ResolvePath(string name)
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith("UEME_", StringComparison.OrdinalIgnoreCase)) return null;
            var p = name;
            if (p.StartsWith("{"))
            {
                int close = p.IndexOf('}');
                if (close < 0) return null;
                Func<string> folder;
                if (!KnownFolders.TryGetValue(p.Substring(0, close + 1), out folder)) return null;
                var root = folder();
                if (string.IsNullOrEmpty(root)) return null;
                p = root.TrimEnd('\\') + p.Substring(close + 1);
            }
            p = Environment.ExpandEnvironmentVariables(p);
            // Only rooted file paths: "C:\..." or "\\server\...".
            if (!(p.Length > 2 && p[1] == ':' && p[2] == '\\') && !p.StartsWith("\\\\")) return null;
            return p;
        }

        /// <summary>ROT13 on the letters; everything else stays.</summary>
        private static string Rot13(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c >= 'a' && c <= 'z') sb.Append((char)('a' + (c - 'a' + 13) % 26));
                else if (c >= 'A' && c <= 'Z') sb.Append((char)('A' + (c - 'A' + 13) % 26));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A command line as (program, arguments): a quoted program, or an unquoted one up to the
        /// end of its ".exe". Null when no program can be told apart.
        /// </summary>
        private static Tuple<string, string> Split(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            line = line.Trim();
            if (line.StartsWith("\""))
            {
                int close = line.IndexOf('"', 1);
                if (close <= 1) return null;
                return Tuple.Create(line.Substring(1, close - 1), line.Substring(close + 1).Trim());
            }
            int exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) return Tuple.Create(line.Substring(0, exe + 4), line.Substring(exe + 4).Trim());
            // No ".exe" at all: the first word is the program (as "MsiExec /X{...}").
            int space = line.IndexOf(' ');
            return space < 0 ? Tuple.Create(line, "") : Tuple.Create(line.Substring(0, space), line.Substring(space + 1).Trim());
        }

        /// <summary>The existing arguments with the silent switch added, unless it is already there.</summary>
        private static string Join(string args, string silent)
        {
            var a = (args ?? "").Trim();
            var first = silent.Split(' ')[0];
            if (a.Split(' ').Any(t => t.Equals(first, StringComparison.OrdinalIgnoreCase))) return a;
            return a.Length == 0 ? silent : a + " " + silent;
        }
    }
}
