/*
 * Keeps the rescue points on disk and undoes them. Each point is a folder named after its id under
 * Root, holding rescue.json (the RescueEntry with its steps) and the files its steps backed up.
 * Begin opens a RescueTransaction in a new folder; only a committed transaction leaves rescue.json
 * behind, so List, which reads every folder's rescue.json newest first, never shows half-made
 * points. The default Root is ProgramData\DraleRel\Rescue, which only administrators may write; a
 * process that can't write there keeps its points in LocalAppData\DraleRel\Rescue instead (the
 * entry's UserStore), and List reads both. Undo claims the entry by saving it as undone before any
 * step runs, so a second call, a crash or another process never runs the steps again. Steps are
 * undone newest first; one whose guard no longer holds is skipped and named in LastSkipped.
 * Registry values are kept as text: the value kind says how to read them back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Services.Rescue
{
    /// <summary>
    /// The store of rescue points: every change that can be put back is recorded here first, through
    /// <see cref="Begin(string, RescueTitle)"/>, and put back through <see cref="Undo"/>.
    /// </summary>
    public class RescueCenter
    {
        /// <summary>The entry file inside each point's folder.</summary>
        internal const string EntryFile = "rescue.json";

        /// <summary>
        /// Enum kinds are written by name so the files stay readable; reading also accepts numbers.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Converters = { new StringEnumConverter() },
        };

        /// <summary>
        /// Orders undos inside this process; the lock file in the point's folder orders them across
        /// processes.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>How long one undo command may run before it counts as failed.</summary>
        const int CommandTimeoutMs = 120000;

        /// <summary>The folder holding one subfolder per rescue point.</summary>
        public string Root { get; }

        /// <summary>
        /// Where points go when Root can't be written (a process without administrator rights).
        /// Only the default store has one; a store opened on a given folder keeps to that folder.
        /// </summary>
        readonly string _userRoot;

        /// <summary>Registry access for backups, guards and undo; replaceable in tests.</summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();

        /// <summary>
        /// What the last <see cref="Undo"/> left alone because it had changed since. Never null;
        /// empty before any undo.
        /// </summary>
        public List<string> LastSkipped { get; private set; } = new List<string>();

        /// <summary>
        /// Undoes <see cref="RescueStepKind.RegistryHive"/> steps. Wired by the app
        /// (CompactRescueHives); while it is null such points can't be undone.
        /// </summary>
        public static IRescueHives Hives { get; set; }

        /// <summary>
        /// A null <paramref name="root"/> opens the default store, ProgramData\DraleRel\Rescue, with
        /// LocalAppData\DraleRel\Rescue as its fallback. Nothing is created until a point is begun.
        /// </summary>
        public RescueCenter(string root = null)
        {
            if (root != null) { Root = root; return; }
            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Rescue");
            _userRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "Rescue");
        }

        /// <summary>
        /// Starts a rescue point whose title follows the UI language. The point's folder exists when
        /// this returns; nothing is listed until the transaction is committed.
        /// </summary>
        public RescueTransaction Begin(string category, RescueTitle title)
        {
            var e = NewEntry(category);
            if (title != null)
            {
                e.Title = title.Text;
                e.TitleKey = title.Key;
                e.TitleCount = title.Count;
                e.TitleArgs = title.Args;
            }
            return Open(e);
        }

        /// <summary>Starts a rescue point titled with fixed text, shown word for word.</summary>
        public RescueTransaction Begin(string category, string title)
        {
            var e = NewEntry(category);
            e.Title = title;
            return Open(e);
        }

        /// <summary>
        /// The registry value as it is now, in the shape a guard stores: compare two of these
        /// through Existed and Value to tell whether the value changed in between.
        /// </summary>
        public RescueGuard GuardOf(string root, string key, string name)
        {
            string kind, value;
            bool existed = Read(root, key, name, out kind, out value);
            return new RescueGuard { Kind = "regValue", Root = root, Key = key, Name = name, Existed = existed, ValueKind = kind, Value = value };
        }

        /// <summary>
        /// Every committed rescue point, newest first. A folder without a readable rescue.json is
        /// passed over.
        /// </summary>
        public List<RescueEntry> List()
        {
            var all = new List<RescueEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var store in Stores())
            {
                string[] folders;
                try { folders = Directory.Exists(store.Item1) ? Directory.GetDirectories(store.Item1) : new string[0]; }
                catch (Exception) { continue; }
                foreach (var folder in folders)
                {
                    var e = Load(folder, store.Item2);
                    // The machine store is read first, so an id found twice keeps that copy.
                    if (e != null && seen.Add(e.Id)) all.Add(e);
                }
            }
            return all.OrderByDescending(e => e.WhenUtc).ThenByDescending(e => e.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Puts a rescue point back and marks it undone. Returns the problems met, empty when there
        /// were none; what was left alone because it changed since is in <see cref="LastSkipped"/>.
        /// An entry already undone is not touched again.
        /// </summary>
        public List<string> Undo(string id)
        {
            var errors = new List<string>();
            LastSkipped = new List<string>();
            // The id is looked up among the listed points, so it never becomes a path of its own.
            var found = string.IsNullOrEmpty(id) ? null : List().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (found == null) { errors.Add("No rescue point " + id + "."); return errors; }
            lock (Gate)
            {
                FileStream claim;
                try { claim = new FileStream(Path.Combine(found.Folder, "undo.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (Exception ex) { errors.Add("This change is being undone already, or its folder can't be written (" + ex.Message + ")."); return errors; }
                using (claim)
                {
                    // Read again under the lock, so an undo that finished meanwhile is seen.
                    var e = Load(found.Folder, found.UserStore) ?? found;
                    if (e.Undone) { errors.Add("This change was undone already."); return errors; }
                    if (!e.CanUndo) { errors.Add("This change can't be undone automatically."); return errors; }
                    if (e.Steps.Any(s => s != null && s.Kind == RescueStepKind.RegistryHive))
                    {
                        if (Hives == null) { errors.Add("Registry hives can't be put back from here."); return errors; }
                        var why = Hives.CanUndo(e, e.Folder);
                        if (why != null) { errors.Add(why); return errors; }
                    }
                    // Marked undone before anything runs: if the mark can't be saved nothing is
                    // done, and once it is saved no later call runs the steps a second time.
                    e.Undone = true;
                    e.UndoneUtc = DateTime.UtcNow;
                    try { Save(e); }
                    catch (Exception ex) { errors.Add("The undo couldn't be recorded, so nothing was changed (" + ex.Message + ")."); return errors; }

                    int done = 0;
                    bool guardSkipped = false;
                    foreach (var s in UndoOrder(e.Steps))
                    {
                        if (s.Kind == RescueStepKind.Note) continue;
                        if (s.SkipIfEarlierSkipped && guardSkipped) { LastSkipped.Add(Describe(s)); continue; }
                        bool holds;
                        try { holds = GuardHolds(s); }
                        catch (Exception) { holds = false; }
                        if (!holds) { guardSkipped = true; LastSkipped.Add(Describe(s)); continue; }
                        try
                        {
                            var err = UndoStep(s, e.Folder);
                            if (err == null) done++; else errors.Add(err);
                        }
                        catch (Exception ex) { errors.Add(Describe(s) + ": " + ex.Message); }
                    }
                    // When every step failed nothing changed, so the point may be tried again.
                    if (done == 0 && LastSkipped.Count == 0 && errors.Count > 0) { e.Undone = false; e.UndoneUtc = null; }
                    e.Skipped = LastSkipped.Count > 0 ? new List<string>(LastSkipped) : null;
                    try { Save(e); }
                    catch (Exception ex) { errors.Add("The undo couldn't be recorded (" + ex.Message + ")."); }
                    return errors;
                }
            }
        }

        // ----- store -----

        static RescueEntry NewEntry(string category)
        {
            // The time first keeps folder names in order; the random tail keeps two points begun in
            // the same millisecond apart.
            var now = DateTime.UtcNow;
            var id = now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            return new RescueEntry { Id = id, WhenUtc = now, Category = category };
        }

        /// <summary>
        /// Creates the point's folder in Root, or in the user store when Root can't be written.
        /// </summary>
        RescueTransaction Open(RescueEntry e)
        {
            try
            {
                e.Folder = Path.Combine(Root, e.Id);
                Directory.CreateDirectory(e.Folder);
            }
            catch (Exception ex) when (_userRoot != null && (ex is UnauthorizedAccessException || ex is IOException))
            {
                e.Folder = Path.Combine(_userRoot, e.Id);
                e.UserStore = true;
                Directory.CreateDirectory(e.Folder);
            }
            return new RescueTransaction(this, e);
        }

        /// <summary>The stores to read, machine first: (folder, is the user store).</summary>
        IEnumerable<Tuple<string, bool>> Stores()
        {
            yield return Tuple.Create(Root, false);
            if (_userRoot != null && !string.Equals(_userRoot, Root, StringComparison.OrdinalIgnoreCase)) yield return Tuple.Create(_userRoot, true);
        }

        /// <summary>
        /// Reads one point's entry, or null. The folder name is the id, whatever the file says.
        /// </summary>
        static RescueEntry Load(string folder, bool userStore)
        {
            try
            {
                var file = Path.Combine(folder, EntryFile);
                if (!File.Exists(file)) return null;
                var e = JsonConvert.DeserializeObject<RescueEntry>(File.ReadAllText(file), JsonSettings);
                if (e == null) return null;
                e.Id = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                e.Folder = folder;
                e.UserStore = userStore;
                e.Steps = (e.Steps ?? new List<RescueStep>()).Where(s => s != null).ToList();
                return e;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes the entry into its folder through a side file, so a reader never sees half a file.
        /// </summary>
        internal static void Save(RescueEntry e)
        {
            var file = Path.Combine(e.Folder, EntryFile);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(e, JsonSettings));
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        // ----- registry values as text -----

        /// <summary>
        /// Reads a value as (kind, text). False, with null kind and text, when the value is absent.
        /// </summary>
        internal bool Read(string root, string key, string name, out string kind, out string value)
        {
            kind = null; value = null;
            object v; RegistryValueKind k;
            if (!Registry.TryGet(root, key, name, out v, out k)) return false;
            // An unknown kind is named after the value's type, which is also what writing it back
            // with an unknown kind would pick.
            if (k == RegistryValueKind.Unknown)
                k = v is string[] ? RegistryValueKind.MultiString : v is byte[] ? RegistryValueKind.Binary
                  : v is int ? RegistryValueKind.DWord : v is long ? RegistryValueKind.QWord : RegistryValueKind.String;
            kind = k.ToString();
            value = v == null ? null
                  : v is string s ? s
                  : v is string[] m ? JsonConvert.SerializeObject(m)
                  : v is byte[] b ? Convert.ToBase64String(b)
                  : Convert.ToString(v, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>The stored text turned back into the object the kind needs.</summary>
        static object Decode(RegistryValueKind kind, string text)
        {
            switch (kind)
            {
                // A DWORD stored from an unsigned reading (above int.MaxValue) keeps its bits.
                case RegistryValueKind.DWord: return unchecked((int)long.Parse(text ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture));
                case RegistryValueKind.QWord:
                    long q;
                    return long.TryParse(text ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out q) ? q : unchecked((long)ulong.Parse(text, CultureInfo.InvariantCulture));
                case RegistryValueKind.MultiString: return JsonConvert.DeserializeObject<string[]>(text ?? "[]") ?? new string[0];
                case RegistryValueKind.Binary:
                case RegistryValueKind.None: return Convert.FromBase64String(text ?? "");
                default: return text ?? "";
            }
        }

        static RegistryValueKind KindOf(string text)
        {
            RegistryValueKind k;
            return Enum.TryParse(text ?? "", out k) ? k : RegistryValueKind.String;
        }

        // ----- undo -----

        /// <summary>
        /// Newest step first, so a value backed up twice ends at its oldest state; steps that follow
        /// an earlier skip (<see cref="RescueStep.SkipIfEarlierSkipped"/>) go after all the others.
        /// </summary>
        static IEnumerable<RescueStep> UndoOrder(List<RescueStep> steps)
        {
            return steps.Where(s => s != null).Reverse().OrderBy(s => s.SkipIfEarlierSkipped ? 1 : 0).ToList();
        }

        /// <summary>
        /// True when the step may be undone: it has no guard, the guarded state still holds, or, for
        /// a registry value, the value is already back as it was.
        /// </summary>
        bool GuardHolds(RescueStep s)
        {
            var g = s.Guard;
            if (g == null) return true;
            if (g.Kind == "task")
            {
                var on = TaskEnabled(g.Task);
                return on.HasValue && on.Value == g.TaskEnabled;
            }
            if (g.Kind != "regValue") return false;
            var now = GuardOf(g.Root, g.Key, g.Name);
            if (Same(now, g.Existed, g.ValueKind, g.Value)) return true;
            return s.Kind == RescueStepKind.RegistryValue && Same(GuardOf(s.Root, s.Key, s.Name), s.Existed, s.ValueKind, s.Value);
        }

        static bool Same(RescueGuard now, bool existed, string kind, string value)
        {
            if (now.Existed != existed) return false;
            return !existed || string.Equals(now.Value, value, StringComparison.Ordinal) && string.Equals(now.ValueKind, kind, StringComparison.Ordinal);
        }

        /// <summary>Null when the step was put back, otherwise what went wrong.</summary>
        string UndoStep(RescueStep s, string folder)
        {
            switch (s.Kind)
            {
                case RescueStepKind.RegistryValue:
                    // Writing recreates a deleted key on the way; a value that didn't exist goes.
                    if (s.Existed)
                    {
                        var kind = KindOf(s.ValueKind);
                        Registry.Set(s.Root, s.Key, s.Name, Decode(kind, s.Value), kind);
                    }
                    else Registry.Delete(s.Root, s.Key, s.Name);
                    return null;
                case RescueStepKind.File:
                    return UndoFile(s, folder);
                case RescueStepKind.Command:
                    return RunCommand(s.Path, s.Value, Describe(s));
                case RescueStepKind.PowerPlan:
                    Guid plan;
                    if (!Guid.TryParse(s.Value ?? "", out plan)) return Describe(s) + ": no power plan recorded";
                    return RunCommand("powercfg.exe", "/setactive " + plan.ToString("D"), Describe(s));
                case RescueStepKind.RegistryHive:
                    return Hives == null ? Describe(s) + ": registry hives can't be put back from here" : Hives.Undo(s, folder);
                default:
                    return null;
            }
        }

        static string UndoFile(RescueStep s, string folder)
        {
            if (string.IsNullOrEmpty(s.Path)) return "A file step without a path.";
            if (!s.Existed)
            {
                // The file didn't exist before the change, so putting it back means removing it.
                if (File.Exists(s.Path)) { File.SetAttributes(s.Path, FileAttributes.Normal); File.Delete(s.Path); }
                return null;
            }
            var backup = Inside(folder, s.Backup);
            if (backup == null || !File.Exists(backup)) return s.Path + ": the backup copy is missing";
            var dir = Path.GetDirectoryName(s.Path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (File.Exists(s.Path)) File.SetAttributes(s.Path, File.GetAttributes(s.Path) & ~FileAttributes.ReadOnly);
            File.Copy(backup, s.Path, true);
            return null;
        }

        /// <summary>
        /// The full path of a stored relative name, or null when it would leave the point's folder.
        /// </summary>
        static string Inside(string folder, string relative)
        {
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) return null;
            var full = Path.GetFullPath(Path.Combine(folder, relative));
            var top = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(top, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>Runs an undo command without a shell; null when it exits with 0.</summary>
        static string RunCommand(string exe, string args, string what)
        {
            if (string.IsNullOrEmpty(exe)) return what + ": no command recorded";
            var si = new ProcessStartInfo(exe, args ?? "") { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(si))
            {
                if (p == null) return what + ": the command didn't start";
                if (!p.WaitForExit(CommandTimeoutMs)) return what + ": the command didn't finish in time";
                return p.ExitCode == 0 ? null : what + ": the command ended with code " + p.ExitCode.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A scheduled task's on/off state; null when it can't be read or is gone.</summary>
        static bool? TaskEnabled(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                using (var t = ts.GetTask(path))
                    return t == null ? (bool?)null : t.Enabled;
            }
            catch (Exception) { return null; }
        }

        /// <summary>How a step is named in errors and in the skipped list.</summary>
        static string Describe(RescueStep s)
        {
            switch (s.Kind)
            {
                case RescueStepKind.RegistryValue: return (s.Root ?? "HKCU") + "\\" + s.Key + (string.IsNullOrEmpty(s.Name) ? "" : "\\" + s.Name);
                case RescueStepKind.File: return s.Path ?? "";
                case RescueStepKind.RegistryHive: return s.Name ?? s.Key ?? "";
                default: return !string.IsNullOrEmpty(s.Text) ? s.Text : ((s.Path ?? "") + " " + (s.Value ?? "")).Trim();
            }
        }
    }
}
