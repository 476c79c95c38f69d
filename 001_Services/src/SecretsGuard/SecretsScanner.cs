/*
 * Finds likely credentials in a user's text files and reports each one as a FoundSecret with its
 * path, 1-based line, kind and a masked value. Scan walks the paths that Files produces, skips
 * planted decoys and binary files, and passes each file's text to InText. Files relies on
 * SafeFiles to limit depth, size, extension and which folders are entered. InText tries the
 * configured patterns first, then a generic key=value password rule for config-style files, then a
 * URL-credential rule for git credential files. IsPlaceholder drops sample values, and Mask keeps
 * only a short prefix, so no full secret reaches the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Services.SecretsGuard
{
    /// <summary>
    /// One finding. Every instance built here gets Masked from Mask, never from the raw value.
    /// </summary>
    public class FoundSecret
    {
        public string Path { get; set; }
        public int Line { get; set; }
        public string Kind { get; set; }
        public string Masked { get; set; }
    }

    public static class SecretsScanner
    {
        /// <summary>
        /// Matches a key containing a password-like word, then = or :, an optional quote, and a
        /// value of at least 8 characters with no whitespace, quote or #. Group 2 is the value: for
        /// DB_PASSWORD="s3cretValue1", group 2 is s3cretValue1.
        /// </summary>
        private static readonly Regex PasswordLine = new Regex(
            @"^\s*[A-Za-z0-9_.\-]*(PASSWORD|PASSWD|PWD|SECRET|TOKEN|API_?KEY)[A-Za-z0-9_.\-]*\s*[=:]\s*[""']?([^\s""'#]{8,})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Only files with these extensions are scanned. The empty entry admits files that have no
        /// extension at all.
        /// </summary>
        private static readonly HashSet<string> TextExt = new HashSet<string>(
            new[]
            {
                ".txt", ".env", ".json", ".yml", ".yaml", ".ini", ".cfg", ".conf", ".config", ".xml",
                ".md", ".ps1", ".py", ".js", ".ts", ".sh", ".bat", ".cmd", ".properties", ".toml",
                ".csv", ".log", ".pem", ".key", ""
            }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The generic password rule applies only to these extensions. Other text files rely on the
        /// configured patterns alone.
        /// </summary>
        private static readonly HashSet<string> ConfigExt = new HashSet<string>(
            new[] { ".env", ".ini", ".cfg", ".conf", ".config", ".properties", ".toml", ".yml", ".yaml", "" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Substrings that mark a value as sample text. The decoy marker is one of them, so decoy
        /// content is not reported even by a direct call to InText.
        /// </summary>
        private static readonly string[] Placeholders =
        {
            "example", "xxxxx", "changeme", "your_", "your-", "<", "${", "placeholder", "dummy", "sample", "dralerel-decoy", "*****"
        };

        /// <summary>
        /// Folder names that are never descended into, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> SkipDirs = new HashSet<string>(
            new[]
            {
                "node_modules", ".git", "bin", "obj", "packages", ".vs", ".idea", "venv", ".venv",
                "__pycache__", "dist", "build", "target", "AppData", "My Music", "My Pictures", "My Videos"
            }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Built once, on first use, from SecretsGuardData.Current and then kept. Nothing here
        /// resets it, so later changes to the data are not seen.
        /// </summary>
        private static List<Tuple<string, Regex>> _patterns;
        private static List<Tuple<string, Regex>> Patterns
        {
            get
            {
                if (_patterns != null)
                    return _patterns;
                var list = new List<Tuple<string, Regex>>();
                foreach (var p in SecretsGuardData.Current?.Patterns ?? new List<SecretsGuardData.Pattern>())
                {
                    // A pattern whose regex fails to compile is left out, rather than failing the
                    // whole list.
                    try
                    {
                        list.Add(Tuple.Create(p.Kind, new Regex(p.Regex, RegexOptions.Compiled)));
                    }
                    catch (Exception)
                    {
                    }
                }
                return _patterns = list;
            }
        }

        /// <summary>
        /// Returns at most one finding per line, plus at most one URL finding for git credential
        /// files. Null or empty text returns an empty list.
        /// </summary>
        public static List<FoundSecret> InText(string path, string text)
        {
            var results = new List<FoundSecret>();
            if (string.IsNullOrEmpty(text))
                return results;
            var ext = Path.GetExtension(path ?? "") ?? "";
            var name = Path.GetFileName(path ?? "") ?? "";
            // A file counts as config-style if it has a listed extension, if its name starts with
            // .env (so .env.local counts), or if it is one of the two git credential files.
            var isConfig = ConfigExt.Contains(ext) || name.StartsWith(".env", StringComparison.OrdinalIgnoreCase) || name.Equals(".gitconfig", StringComparison.OrdinalIgnoreCase) || name.Equals(".git-credentials", StringComparison.OrdinalIgnoreCase);
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                // Lines longer than 4000 characters are skipped, which bounds the regex work per
                // line.
                if (line.Length > 4000)
                    continue;
                var first = false;
                // The first configured pattern that gives a non-placeholder match wins, and the
                // line is finished. Later patterns and the generic rule are not tried on that
                // line.
                foreach (var pattern in Patterns)
                {
                    var match = pattern.Item2.Match(line);
                    if (!match.Success || IsPlaceholder(match.Value))
                        continue;
                    results.Add(new FoundSecret { Path = path, Line = i + 1, Kind = pattern.Item1, Masked = Mask(match.Value) });
                    first = true;
                    break;
                }
                if (first)
                    continue;

                if (!isConfig)
                    continue;
                var m = PasswordLine.Match(line);
                // Only the value is checked for placeholders, so a key such as EXAMPLE_TOKEN with
                // a real value is still reported.
                if (!m.Success || IsPlaceholder(m.Groups[2].Value))
                    continue;
                results.Add(new FoundSecret { Path = path, Line = i + 1, Kind = "password", Masked = Mask(m.Groups[2].Value) });
            }
            // Searches the whole text for http(s)://user:password@ with a password of six or more
            // characters. A finding is added only if the file has no password finding yet. Its
            // line number is one more than the count of newlines before the match.
            if (name.Equals(".gitconfig", StringComparison.OrdinalIgnoreCase) || name.Equals(".git-credentials", StringComparison.OrdinalIgnoreCase) || name.Equals("config", StringComparison.OrdinalIgnoreCase))
            {
                var m = Regex.Match(text, @"https?://[^\s:/@]+:([^\s@]{6,})@");
                if (m.Success && !IsPlaceholder(m.Groups[1].Value))
                {
                    if (!results.Any(f => f.Kind == "password"))
                        results.Add(new FoundSecret { Path = path, Line = text.Substring(0, m.Index).Count(c => c == '\n') + 1, Kind = "password", Masked = Mask(m.Groups[1].Value) });
                }
            }
            return results;
        }

        /// <summary>
        /// Lowercases the value before comparing. A value with three or fewer distinct characters
        /// also counts as fake: "aaaabbbb" has 2 and is dropped, and so is any value containing
        /// "changeme".
        /// </summary>
        private static bool IsPlaceholder(string v)
        {
            var lower = (v ?? "").ToLowerInvariant();
            if (Placeholders.Any(p => lower.Contains(p)))
                return true;
            if (lower.Distinct().Count() <= 3)
                return true;
            return false;
        }

        public static string Mask(string v)
        {
            if (string.IsNullOrEmpty(v))
                return "";
            // For example, "hunter2024" becomes "hunt" followed by eight bullets. Values of four
            // characters or fewer become "****", so a short value shows nothing, and the length of
            // a value never shows.
            return v.Length <= 4 ? "****" : v.Substring(0, 4) + new string('\u2022', 8);
        }

        /// <summary>
        /// First yields the files directly in the profile folder (depth 0, no subfolders), then the
        /// files in each existing well-known folder under it: up to four levels deep, or one level
        /// for Downloads. The counter n is shared by all roots, so the cap covers the whole walk.
        /// Enumeration is lazy, so the cap and cancellation stop it early.
        /// </summary>
        public static IEnumerable<string> Files(string profile, CancellationToken ct, int maxFiles = 20000)
        {
            var n = 0;
            var roots = new[] { "Desktop", "Documents", "Downloads", "source", "repos", "projects", "dev", "code" }
                .Select(d => Path.Combine(profile, d)).Where(Directory.Exists).ToList();
            foreach (var f in SafeFiles(profile, 0, 0, ct))
            {
                if (n++ >= maxFiles)
                    yield break;
                yield return f;
            }
            foreach (var root in roots)
            {
                foreach (var f in SafeFiles(root, 0, root.EndsWith("Downloads", StringComparison.OrdinalIgnoreCase) ? 1 : 4, ct))
                {
                    if (n++ >= maxFiles)
                        yield break;
                    yield return f;
                }
            }
        }

        /// <summary>
        /// Walks depth-first and lazily, yielding a folder's own files before visiting its
        /// subfolders. A folder that cannot be listed yields nothing instead of throwing.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string dir, int depth, int maxDepth, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                yield break;
            var files = new string[0];
            var dirs = new string[0];
            try
            {
                files = Directory.GetFiles(dir);
            }
            catch (Exception)
            {
            }
            foreach (var f in files)
            {
                if (!TextExt.Contains(Path.GetExtension(f)))
                    continue;
                long len;
                try
                {
                    var fi = new FileInfo(f);
                    len = fi.Length;
                    // Skips reparse points, offline files, and files whose attributes cannot be
                    // read.
                    if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint) || fi.Attributes.HasFlag(FileAttributes.Offline))
                        continue;
                }
                catch (Exception)
                {
                    continue;
                }
                // Skips files larger than 1 MiB.
                if (len > 1 * 1024 * 1024)
                    continue;
                yield return f;
            }
            // With maxDepth 0, only the files of dir itself are returned.
            if (depth >= maxDepth)
                yield break;
            try
            {
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception)
            {
            }
            foreach (var d in dirs)
            {
                var name = Path.GetFileName(d);
                if (SkipDirs.Contains(name))
                    continue;
                try
                {
                    // Linked folders are not followed, which also keeps the walk from looping.
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                        continue;
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (var f in SafeFiles(d, depth + 1, maxDepth, ct))
                    yield return f;
            }
        }

        /// <summary>
        /// Results follow the order in which Files produces paths. If the token is cancelled, the
        /// findings so far are returned instead of throwing.
        /// </summary>
        public static List<FoundSecret> Scan(string profile, CancellationToken ct)
        {
            var results = new List<FoundSecret>();
            foreach (var path in Files(profile, ct))
            {
                if (ct.IsCancellationRequested)
                    break;
                // Skips decoy paths so the tool does not report the files it planted itself.
                if (SecretDecoys.IsDecoyPath(path))
                    continue;
                string text;
                try
                {
                    text = File.ReadAllText(path);
                }
                catch (Exception)
                {
                    continue;
                }
                // A NUL character marks the file as binary, so it is not searched.
                if (text.IndexOf('\0') >= 0)
                    continue;
                results.AddRange(InText(path, text));
            }
            return results;
        }
    }
}
