/*
 * Stores the programs the user chose to leave out of update lists, either for good or for one
 * offered version, as an indented JSON array in a fixed folder under local application data. Add
 * and Remove load the whole list, change it and save it back. Filter uses IsIgnored to drop
 * ignored updates and to retire skips whose version is no longer the one offered. Entries match by
 * Id when both sides have one, otherwise by trimmed name, both case-insensitively. Load never
 * throws, while Save lets write errors reach its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Localization;

namespace Services.Reporsitories
{
    /// <summary>
    /// One saved choice; Newtonsoft.Json writes every public property, including the computed
    /// Description, and skips that read-only one when loading.
    /// </summary>
    public class IgnoredProgram
    {
        public string Id { get; set; }
        public string Name { get; set; }
        // true = Nunca (omitir para siempre), false = Omitir (hasta la siguiente versión)
        public bool NeverUpdate { get; set; }
        // versión que se estaba mirando al omitir; al cambiar la disponible vuelve a aparecer
        public string SkipVersion { get; set; }

        /// <summary>
        /// Picks a localized text: a fixed message for never-update entries, or one formatted with
        /// SkipVersion for single-version skips.
        /// </summary>
        public string Description
        {
            get
            {
                return NeverUpdate
                    ? Loc.T("Engine.IgnoredPrograms.NeverUpdate")
                    : Loc.F("Engine.IgnoredPrograms.SkipVersion", SkipVersion);
            }
        }
    }

    public static class IgnoredPrograms
    {
        /// <summary>
        /// Serializes each single read or write of the file among threads of this process.
        /// </summary>
        private static readonly object _lock = new object();

        public static string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraleRel", "ignoredprograms.json");

        public static List<IgnoredProgram> Load()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(FilePath)) return new List<IgnoredProgram>();
                    var list = JsonConvert.DeserializeObject<List<IgnoredProgram>>(File.ReadAllText(FilePath));
                    // A file holding JSON null deserializes to null, which is replaced by an empty
                    // list.
                    return list ?? new List<IgnoredProgram>();
                }
                catch (Exception) { return new List<IgnoredProgram>(); }
            }
        }

        // Like Load, but a file that cannot be read raises instead of reading as empty; text that
        // doesn't parse still reads as empty, so the next save replaces it.
        private static List<IgnoredProgram> LoadOrThrow()
        {
            lock (_lock)
            {
                if (!File.Exists(FilePath)) return new List<IgnoredProgram>();
                var text = File.ReadAllText(FilePath);
                try { return JsonConvert.DeserializeObject<List<IgnoredProgram>>(text) ?? new List<IgnoredProgram>(); }
                catch (JsonException) { return new List<IgnoredProgram>(); }
            }
        }

        private static void Save(List<IgnoredProgram> list)
        {
            lock (_lock)
            {
                var dir = Path.GetDirectoryName(FilePath);
                Directory.CreateDirectory(dir);
                // Writes to a sibling .tmp file first and then swaps it in, so the JSON file is
                // never left half-written; File.Replace is given no backup path.
                var tmpPath = FilePath + ".tmp";
                File.WriteAllText(tmpPath, JsonConvert.SerializeObject(list, Formatting.Indented));
                if (File.Exists(FilePath)) File.Replace(tmpPath, FilePath, null);
                else File.Move(tmpPath, FilePath);
            }
        }

        private static bool Same(IgnoredProgram p, string id, string name)
        {
            // Id wins only when both sides have one: a stored entry with an empty Id and name "
            // Foo ", checked against id "x" and name "foo", falls to the name rule and matches.
            if (!string.IsNullOrEmpty(p.Id) && !string.IsNullOrEmpty(id))
                return string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase);
            return string.Equals((p.Name ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static void Add(string id, string name, bool neverUpdate, string skipVersion = null)
        {
            var list = LoadOrThrow();
            // Dropping matches first keeps at most one entry per program, so adding again replaces
            // the earlier choice, for example turning a skip into never.
            list.RemoveAll(p => Same(p, id, name));
            // A null id is stored as empty so Same falls back to names for it; the name defaults
            // to the id, and a never-update entry carries no SkipVersion.
            list.Add(new IgnoredProgram
            {
                Id = id ?? "",
                Name = name ?? id,
                NeverUpdate = neverUpdate,
                SkipVersion = neverUpdate ? null : skipVersion
            });
            Save(list);
        }

        public static void Remove(string id, string name)
        {
            var list = Load();
            // Writes the file only when at least one entry was removed.
            if (list.RemoveAll(p => Same(p, id, name)) > 0) Save(list);
        }

        // Devuelve true si el programa esta ignorado para la version disponible 'available'.
        // nunca ⇒ ignorado siempre; omitida para la MISMA version ⇒ ignorado.
        // Si la version disponible es DISTINTA a la omitida, deja de estar ignorado y se
        // relista. En 'stale' deja la entrada caducada para poder retirarla: la omision SOLO
        // vale para la version exacta que se estaba mirando.
        public static bool IsIgnored(List<IgnoredProgram> list, string id, string name, string availableVersion, out IgnoredProgram stale)
        {
            stale = null;
            // A null list counts as nothing ignored, and only the first matching entry is
            // considered.
            var hit = list?.FirstOrDefault(p => Same(p, id, name));
            if (hit == null) return false;
            if (hit.NeverUpdate) return true;

            // Versions compare trimmed and case-insensitively, with null treated as empty: a skip
            // of "2.1 " still hides an offered "2.1", while an offered "2.2" makes the entry
            // stale.
            if (string.Equals((hit.SkipVersion ?? "").Trim(), (availableVersion ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase)) return true;

            stale = hit; // la version disponible cambio: que se relista
            return false;
        }

        // Coincidencia de nombre tolerante: comparamos nombres normalizados (solo letras y
        // digitos, en minusculas); coinciden si son iguales o si uno empieza por el otro con un
        // minimo de 4 caracteres para no mezclar nombres cortos distintos.
        public static bool MatchesName(IEnumerable<string> ignoredNames, string name)
        {
            // Names are reduced to lowercase letters and digits: "Visual Studio Code" becomes
            // "visualstudiocode" and matches an ignored "Visual Studio" by prefix, but "VLC"
            // against "VLC media player" needs an exact match because the shorter form has only 3
            // characters.
            var n = Norm(name);
            if (n.Length == 0) return false;
            foreach (var ign in ignoredNames ?? Enumerable.Empty<string>())
            {
                var i = Norm(ign);
                if (i.Length == 0) continue;
                if (i == n) return true;
                if (Math.Min(i.Length, n.Length) >= 4
                    && (n.StartsWith(i, StringComparison.Ordinal) || i.StartsWith(n, StringComparison.Ordinal)))
                    return true;
            }
            return false;
        }

        private static string Norm(string s)
        {
            // char.IsLetterOrDigit keeps non-Latin letters and digits too; null becomes empty,
            // which MatchesName treats as no match.
            return new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        // Nombres de los programas ignorados.
        public static List<string> Names()
        {
            // Entries with blank names are left out.
            try { return Load().Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList(); }
            catch (Exception) { return new List<string>(); }
        }

        // Filtra entradas omitidas de una lista de actualizaciones. Las omisiones CADUCAS
        // (cuya version ya no es la disponible) se retiran del archivo y el programa vuelve
        // a aparecer como actualización.
        public static List<T> Filter<T>(IEnumerable<T> updates, Func<T, string> id, Func<T, string> name, Func<T, string> availableVersion)
        {
            // The file is read once; stale skips are removed from this in-memory list as they turn
            // up.
            var initial = Load();
            // With nothing ignored, every update passes through in a new list.
            if (initial.Count == 0) return updates.ToList();
            var result = new List<T>();
            bool changed = false;
            foreach (var u in updates)
            {
                // Updates that IsIgnored reports as ignored are left out of the result.
                if (!IsIgnored(initial, id(u), name(u), availableVersion(u), out var stale))
                {
                    if (stale != null) { initial.Remove(stale); changed = true; } // cumplida: reanuda y se lista
                    result.Add(u);
                }
            }
            // The file is written once, at the end, and only if a stale skip was removed; a failed
            // write is swallowed, so the result is still returned and the file keeps the stale
            // entries.
            if (changed) { try { Save(initial); } catch (Exception) { } }
            return result;
        }
    }
}
