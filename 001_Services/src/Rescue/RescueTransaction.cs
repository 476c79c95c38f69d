/*
 * One rescue point in the making. RescueCenter.Begin opens it with an empty entry and a folder of
 * its own; the caller records, BEFORE each change, what to go back to: a registry value, a file
 * (copied into the folder under files\), an undo command, or a plain note. Wrote marks the writes
 * as done and stores what they left behind as each registry step's guard, so an undo leaves a value
 * alone once something else has changed it. Commit writes rescue.json and the point appears in the
 * list; a transaction with no steps leaves nothing. Discard, or Dispose before Commit, deletes the
 * folder. After either, Commit and Discard do nothing and recording throws.
 */
using System;
using System.IO;
using System.Linq;

namespace Services.Rescue
{
    /// <summary>
    /// Collects the backups for one change. Record before changing, then <see cref="Commit"/>, or
    /// <see cref="Discard"/> when the change didn't happen.
    /// </summary>
    public sealed class RescueTransaction : IDisposable
    {
        readonly RescueCenter _center;
        /// <summary>Set by Commit and Discard; the transaction is closed from then on.</summary>
        bool _finished;

        internal RescueTransaction(RescueCenter center, RescueEntry entry)
        {
            _center = center;
            Entry = entry;
        }

        /// <summary>The entry being built. Callers may set its extra fields (RelatedFile, RestorePointCreated) and steps.</summary>
        public RescueEntry Entry { get; }

        /// <summary>The point's own folder, created by Begin; backups and files an undo needs go here.</summary>
        public string Folder => Entry.Folder;

        /// <summary>The plain-language summary of what undoing this point does, kept as a catalog key and arguments.</summary>
        public void How(RescueTitle how)
        {
            Open();
            Entry.HowKey = how?.Key;
            Entry.HowArgs = how?.Args;
        }

        /// <summary>
        /// Records a registry value as it is now, or that it doesn't exist. Call before changing it;
        /// a value already recorded in this transaction keeps its first backup.
        /// </summary>
        public void BackupRegistryValue(string root, string key, string name)
        {
            Open();
            if (Entry.Steps.Any(s => s.Kind == RescueStepKind.RegistryValue && SameValue(s.Root, s.Key, s.Name, root, key, name))) return;
            string kind, value;
            bool existed = _center.Read(root, key, name, out kind, out value);
            Entry.Steps.Add(new RescueStep { Kind = RescueStepKind.RegistryValue, Root = root, Key = key, Name = name, Existed = existed, ValueKind = kind, Value = value });
        }

        /// <summary>
        /// Copies a file into the point's folder before it is changed or deleted. A missing file is
        /// recorded as missing, so undoing removes whatever stands there then. A copy that fails
        /// throws, and the caller should leave the file alone.
        /// </summary>
        public void BackupFile(string path)
        {
            Open();
            var full = Path.GetFullPath(path);
            if (Entry.Steps.Any(s => s.Kind == RescueStepKind.File && string.Equals(s.Path, full, StringComparison.OrdinalIgnoreCase))) return;
            if (!File.Exists(full))
            {
                Entry.Steps.Add(new RescueStep { Kind = RescueStepKind.File, Path = full, Existed = false });
                return;
            }
            // The step number keeps two files of the same name (two profiles' Preferences) apart.
            var backup = Path.Combine("files", Entry.Steps.Count + "_" + Path.GetFileName(full));
            var target = Path.Combine(Folder, backup);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Read with full sharing, so a file another program holds open can still be copied.
            using (var src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(dst);
            Entry.Steps.Add(new RescueStep { Kind = RescueStepKind.File, Path = full, Backup = backup, Existed = true });
        }

        /// <summary>A command that reverses a change made some other way (run without a shell). <paramref name="label"/> names it to the user.</summary>
        public void UndoCommand(string exe, string args, string label)
        {
            Open();
            Entry.Steps.Add(Command(exe, args, label));
        }

        /// <summary>
        /// An undo command that runs after the point's other steps, and not at all when one of them
        /// was skipped because it had changed since.
        /// </summary>
        public void UndoCommandAfter(string exe, string args, string label)
        {
            Open();
            var s = Command(exe, args, label);
            s.SkipIfEarlierSkipped = true;
            Entry.Steps.Add(s);
        }

        /// <summary>
        /// An undo command that runs only while the registry value still reads as it does now, that
        /// is, as this change left it.
        /// </summary>
        public void UndoCommandIfUnchanged(string exe, string args, string label, string root, string key, string name)
        {
            Open();
            var s = Command(exe, args, label);
            s.Guard = _center.GuardOf(root, key, name);
            Entry.Steps.Add(s);
        }

        /// <summary>
        /// An undo command that runs only while the scheduled task at <paramref name="task"/> is still
        /// <paramref name="enabled"/> (on or off), as this change left it.
        /// </summary>
        public void UndoCommandIfTask(string exe, string args, string label, string task, bool enabled)
        {
            Open();
            var s = Command(exe, args, label);
            s.Guard = new RescueGuard { Kind = "task", Task = task, TaskEnabled = enabled };
            Entry.Steps.Add(s);
        }

        /// <summary>A line for the record only; it undoes nothing.</summary>
        public void Note(string text)
        {
            Open();
            Entry.Steps.Add(new RescueStep { Kind = RescueStepKind.Note, Text = text });
        }

        /// <summary>
        /// Call once the registry writes are done: each backed-up value without a guard gets one
        /// holding what it reads now, so an undo skips a value that has changed again since.
        /// </summary>
        public void Wrote()
        {
            Open();
            foreach (var s in Entry.Steps.Where(x => x.Kind == RescueStepKind.RegistryValue && x.Guard == null))
                s.Guard = _center.GuardOf(s.Root, s.Key, s.Name);
        }

        /// <summary>
        /// Stores the point so it appears in the list. With no steps there is nothing to go back to,
        /// and the point is dropped instead. Does nothing once committed or discarded.
        /// </summary>
        public void Commit()
        {
            if (_finished) return;
            if (Entry.Steps.Count == 0) { Discard(); return; }
            RescueCenter.Save(Entry);
            _finished = true;
        }

        /// <summary>Drops the point and its folder. Does nothing once committed or discarded.</summary>
        public void Discard()
        {
            if (_finished) return;
            _finished = true;
            try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
            catch (Exception) { }
        }

        /// <summary>A transaction neither committed nor discarded is discarded.</summary>
        public void Dispose()
        {
            Discard();
        }

        /// <summary>Recording into a committed or discarded transaction would be lost, so it throws.</summary>
        void Open()
        {
            if (_finished) throw new InvalidOperationException("The rescue point " + Entry.Id + " is already closed.");
        }

        static RescueStep Command(string exe, string args, string label)
        {
            return new RescueStep { Kind = RescueStepKind.Command, Path = exe, Value = args, Text = label };
        }

        /// <summary>Registry paths and names compare without case; a null name is the default value, as is "".</summary>
        static bool SameValue(string r1, string k1, string n1, string r2, string k2, string n2)
        {
            return string.Equals(r1 ?? "HKCU", r2 ?? "HKCU", StringComparison.OrdinalIgnoreCase)
                && string.Equals((k1 ?? "").Trim('\\'), (k2 ?? "").Trim('\\'), StringComparison.OrdinalIgnoreCase)
                && string.Equals(n1 ?? "", n2 ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }
}
