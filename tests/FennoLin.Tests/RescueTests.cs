/*
 * Tests rescue points: a transaction from RescueCenter.Begin records the state of registry values
 * and files before the test changes them, and Commit stores that record as an entry that List and
 * Undo read back. Each test uses a store folder under its own temp root and a registry key seeded
 * with Existing = "before". Dispose deletes the whole HKCU\Software\FennoLinTests tree and the
 * temp root. Change is the shared pattern: back up, then write, then Wrote and Commit, all before
 * the transaction is disposed.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Rescue;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>Rescue points on a temp folder and keys under HKCU\Software\FennoLinTests.</summary>
    [Collection("registry")]
    public class RescueTests : IDisposable
    {
        private const string Key = @"Software\FennoLinTests\Rescue";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fennolin-rescue-" + Guid.NewGuid().ToString("N"));
        private readonly string _file;

        public RescueTests()
        {
            Directory.CreateDirectory(_root);
            _file = Path.Combine(_root, "hosts.txt");
            File.WriteAllText(_file, "original");
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("Existing", "before");
            }
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\FennoLinTests", false);
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Returns null when the key or the value is missing, which the undo checks rely on for the
        /// value that did not exist before.
        /// </summary>
        private static object Value(string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k?.GetValue(name);
        }

        private RescueEntry Change(RescueCenter rescue, string title)
        {
            using (var tx = rescue.Begin("Tests", title))
            {
                // Backups are taken before the writes below; "Added" does not exist yet, so its
                // step records Existed = false and undo removes it instead of restoring a value.
                tx.BackupRegistryValue("HKCU", Key, "Existing");
                tx.BackupRegistryValue("HKCU", Key, "Added");
                tx.BackupFile(_file);
                tx.Note("changed for a test");
                using (var k = Registry.CurrentUser.CreateSubKey(Key))
                {
                    k.SetValue("Existing", "after");
                    k.SetValue("Added", 7, RegistryValueKind.DWord);
                }
                // The file and both values are changed only after every backup is in place, so the
                // stored state is the "before" state.
                File.WriteAllText(_file, "replaced");
                tx.Wrote();
                tx.Commit();
                // Entry is read after Commit and before the transaction is disposed.
                return tx.Entry;
            }
        }

        [Fact]
        public void ACommittedChangeIsStoredAndListedNewestFirstWithItsSteps()
        {
            var rescue = new RescueCenter(Path.Combine(_root, "store"));
            var first = Change(rescue, "first change");
            var second = Change(rescue, "second change");

            Assert.True(File.Exists(Path.Combine(second.Folder, "rescue.json")));
            // A second RescueCenter on the same folder shows entries are read back from what is
            // stored on disk.
            var listed = new RescueCenter(Path.Combine(_root, "store")).List();
            // The second change is listed ahead of the first: newest first.
            Assert.Equal(new[] { second.Id, first.Id }, listed.Select(e => e.Id).ToArray());
            Assert.Equal("second change", listed[0].DisplayTitle);
            Assert.Contains(listed[1].Steps, s => s.Kind == RescueStepKind.RegistryValue && s.Name == "Added" && !s.Existed);
            Assert.Contains(listed[0].Steps, s => s.Kind == RescueStepKind.Note && s.Text == "changed for a test");
        }

        [Fact]
        public void UndoPutsBackValuesAndFilesOnceAndMarksThePointUndone()
        {
            var rescue = new RescueCenter(Path.Combine(_root, "store"));
            var entry = Change(rescue, "change");

            // An empty result from Undo goes with every step having been put back.
            Assert.Empty(rescue.Undo(entry.Id));
            Assert.Equal("before", Value("Existing"));
            Assert.Null(Value("Added"));
            Assert.Equal("original", File.ReadAllText(_file));
            Assert.True(rescue.List().Single().Undone);

            // A second undo changes nothing that was done since.
            using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("Existing", "later");
            // Undoing an entry already marked undone leaves the later value in place, so a point
            // is never replayed.
            rescue.Undo(entry.Id);
            Assert.Equal("later", Value("Existing"));
        }

        [Fact]
        public void UndoRecreatesADeletedKeyAndADiscardedOrUncommittedChangeLeavesNoPoint()
        {
            var rescue = new RescueCenter(Path.Combine(_root, "store"));
            using (var tx = rescue.Begin("Tests", "delete key"))
            {
                tx.BackupRegistryValue("HKCU", Key, "Existing");
                // The whole key is deleted after its value was backed up; Undo has to recreate the
                // key before restoring "before".
                Registry.CurrentUser.DeleteSubKeyTree(Key);
                tx.Commit();
                rescue.Undo(tx.Entry.Id);
            }
            Assert.Equal("before", Value("Existing"));

            using (var tx = rescue.Begin("Tests", "discarded"))
            {
                tx.BackupFile(_file);
                // Discard, and leaving the using without Commit, both leave no entry, so List
                // shows only the committed "delete key" point.
                tx.Discard();
            }
            using (var tx = rescue.Begin("Tests", "never committed"))
            {
                tx.BackupFile(_file);
            }
            Assert.Equal(new[] { "delete key" }, rescue.List().Select(e => e.DisplayTitle).ToArray());
        }
    }
}
