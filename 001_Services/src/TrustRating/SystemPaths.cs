/*
 * Decides whether a registered file or command line points at something on disk, and maps paths
 * between the System32, Sysnative and SysWOW64 views of the Windows folder. IsMissing and Resolve
 * both go through Find. Find asks TargetResolver about the whole command line or the bare file,
 * then falls back to the other folder views from OtherViews. Every existence test goes through the
 * ResolveEnv built by EnvFor, so a caller-supplied check replaces the default environment. Public
 * methods catch exceptions and return false, null, the input path or an empty list instead.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Services.TrustRating
{
    /// <summary>
    /// System32/SysWOW64 muhasebesinden bagimsiz yol yardimcilari.
    ///
    /// Arac 32-bit surec olarak calisinca Windows, System32 yollarini
    /// dosya sistemi yonlendirmesiyle SysWOW64'e cevirir; gercek System32'ye
    /// Sysnative uzerinden ulasilir.
    /// </summary>
    public static class SystemPaths
    {
        /// <summary>
        /// Read on every access, so each call sees the current Windows folder; callers trim its
        /// trailing backslash before building prefixes.
        /// </summary>
        private static string WindowsDir
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
        }

        /// <summary>Yol Windows klasorunun altinda mi? (System32 / sysnative / SysWOW64 hepsi)</summary>
        public static bool IsUnderWindows(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                string p = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                var windir = WindowsDir;
                // The added backslash makes the match whole-folder: with C:\Windows,
                // C:\Windows\System32\a.dll matches but C:\WindowsOld\a.exe does not, nor does the
                // Windows folder itself without a trailing separator.
                return !string.IsNullOrEmpty(windir)
                    && p.StartsWith(windir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>PATH uzerinden cozulecek kadar dolayli ad mi? ("api-ms-win-foo.dll")</summary>
        public static bool IsBareName(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Any separator or drive colon makes the value a path, so api-ms-win-foo.dll counts as
            // bare while C:foo.dll does not.
            return path.Trim().Trim('"').IndexOfAny(new[] { '\\', '/', ':' }) < 0;
        }

        /// <summary>Ayni dosyanin yansima gorunumu (sysnative<->System32, SysWOW64).</summary>
        public static IEnumerable<string> OtherViews(string path)
        {
            var list = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return list;
                string p = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                string windir = WindowsDir.TrimEnd('\\');
                string sys32  = windir + "\\System32\\";
                string native = windir + "\\Sysnative\\";
                string wow64  = windir + "\\SysWOW64\\";

                // Prefixes end in a backslash, so only files below these folders map. For example
                // C:\Windows\System32\drivers\x.sys yields the Sysnative and then the SysWOW64
                // form, and a path outside all three folders gives an empty list.
                if (p.StartsWith(sys32, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(native + p.Substring(sys32.Length));
                    list.Add(wow64  + p.Substring(sys32.Length));
                }
                else if (p.StartsWith(native, StringComparison.OrdinalIgnoreCase))
                    list.Add(sys32 + p.Substring(native.Length));
                else if (p.StartsWith(wow64, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(native + p.Substring(wow64.Length));
                    list.Add(sys32  + p.Substring(wow64.Length));
                }
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>
        /// Surec 64-bit isletim sisteminde 32-bit olarak mi calisiyor?
        /// Degistirilebilir.
        /// </summary>
        public static Func<bool> IsWow64Process { get; set; } =
            () => Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;

        /// <summary>
        /// Okuma icin yol: 32-bit surecte System32 altindaki yolu, dosya varsa
        /// Sysnative karsiligina cevirir; aksi halde yolu aynen dondurur.
        /// </summary>
        public static string ForReading(string path)
        {
            try
            {
                // Only a 32-bit process on 64-bit Windows is redirected, so otherwise the path
                // comes back unchanged. The path is matched as given, without environment-variable
                // expansion.
                if (string.IsNullOrWhiteSpace(path) || !IsWow64Process()) return path;
                string windir = WindowsDir.TrimEnd('\\');
                string sys32  = windir + "\\System32\\";
                if (!path.StartsWith(sys32, StringComparison.OrdinalIgnoreCase)) return path;
                string native = windir + "\\Sysnative\\" + path.Substring(sys32.Length);
                // The Sysnative form is used only when that file exists; otherwise the original
                // path is kept.
                return File.Exists(native) ? native : path;
            }
            catch (Exception) { return path; }
        }

        /// <summary>
        /// Kayitli hedef diskte eksik mi? Windows klasoru altindaki ya da yalin
        /// adli hedefler eksik sayilmaz.
        /// </summary>
        public static bool IsMissing(string fileOrCommand, Func<string, bool> fileExists = null,
                                     bool commandLine = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileOrCommand)) return false;

                string _;
                // Find fills _ even when it returns null. It holds the expanded, unquoted value
                // or, for a command line, the split-off file part, and the next check inspects
                // that.
                if (Find(fileOrCommand, EnvFor(fileExists), commandLine, out _) != null)
                    return false;

                // Targets inside the Windows folder or given as bare names are never reported
                // missing, even when they were not resolved.
                if (IsUnderWindows(_) || IsBareName(_)) return false;

                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Gosterim/eslestirme icin: cozulen yol, yoksa null.</summary>
        public static string Resolve(string fileOrCommand, Func<string, bool> fileExists = null,
                                     bool commandLine = true)
        {
            try
            {
                string _;
                return Find(fileOrCommand, EnvFor(fileExists), commandLine, out _);
            }
            catch (Exception) { return null; }
        }

        public static ResolveEnv EnvFor(Func<string, bool> fileExists)
        {
            // Without a caller check the default environment is used. With one, empty paths and
            // checks that throw both count as absent, long-path expansion returns its input, and
            // no alias is resolved.
            if (fileExists == null) return ResolveEnv.Default;
            return new ResolveEnv
            {
                FileExists = p => { try { return !string.IsNullOrEmpty(p) && fileExists(p); } catch (Exception) { return false; } },
                LongPath   = p => p,
                AliasTarget = p => null,                         // app exec-alias yok
            };
        }

        private static string Find(string value, ResolveEnv env, bool commandLine, out string file)
        {
            // A value that is empty or whitespace after expansion and quote trimming ends the
            // search with null.
            file = Environment.ExpandEnvironmentVariables((value ?? "").Trim()).Trim().Trim('"');
            if (file.Length == 0) return null;

            string resolved;
            if (commandLine)
            {
                // The raw value is passed rather than file, so the resolver sees the full command
                // line with its arguments.
                resolved = TargetResolver.Resolve(value, env);      // PATH + uzantı + ilk parça
                if (resolved != null) return resolved;

                string f, a;
                // When resolution fails, file is replaced by the split-off executable part, so the
                // view fallback and IsMissing test that part rather than the whole command.
                TargetResolver.Split(Environment.ExpandEnvironmentVariables(value.Trim()), env, out f, out a);
                if (!string.IsNullOrWhiteSpace(f)) file = f.Trim().Trim('"');
            }
            else
            {
                resolved = TargetResolver.Locate(file, env);        // yol + uzantı + PATH
                if (resolved != null) return resolved;
            }

            // Ayni dosyanin diger gorunumlerini dene (Sysnative / System32 / SysWOW64).
            foreach (string views in OtherViews(file))
                if (env.FileExists(views)) return views;

            return null;
        }
    }
}
