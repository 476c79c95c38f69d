/*
 * Keeps the registry the way it was around a test. Preserve saves a key's values and subkeys, or
 * notes that the key is absent, as an action that deletes the key and rebuilds it. Create notes
 * each key it makes so it can be deleted. Dispose runs every saved action first and then deletes
 * every created key. It catches and ignores each failure, so one key that cannot be restored never
 * stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace FennoLin.Tests
{
    /// <summary>Keys the tests create in Mono's registry; each is deleted again on Dispose.</summary>
    public sealed class TestRegistry : IDisposable
    {
        /// <summary>
        /// Keys made through Create. They are deleted after the restores have run.
        /// </summary>
        private readonly List<Tuple<RegistryHive, string>> _created = new List<Tuple<RegistryHive, string>>();
        /// <summary>
        /// One action per Preserve call, run in the order the calls were made.
        /// </summary>
        private readonly List<Action> _restore = new List<Action>();

        /// <summary>Keeps a key as it is now (or its absence) and puts it back on Dispose.</summary>
        public void Preserve(RegistryHive hive, string path)
        {
            // The action starts by deleting the whole key tree. This removes anything the test
            // added before the saved copy is written back. If the key did not exist, deleting it
            // is the entire restore.
            Action put = () => Delete(hive, path);
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(path))
            {
                // Delegates combined with += run in order: delete first, then recreate the key and
                // its subkeys.
                if (key != null) put += Copy(key, hive, path);
            }
            _restore.Add(put);
        }

        private Action Copy(RegistryKey key, RegistryHive hive, string path)
        {
            // ToList reads the names, data and kinds right away, while the key is still open.
            // Values are restored with their original kind.
            var values = key.GetValueNames().Select(n => Tuple.Create(n, key.GetValue(n), key.GetValueKind(n))).ToList();
            // Recreates this key and writes its saved values. The key's subkeys are added to the
            // action after it, so parents are rebuilt before their children.
            Action put = () =>
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = baseKey.CreateSubKey(path))
                    foreach (var v in values) k.SetValue(v.Item1, v.Item2, v.Item3);
            };
            // Recurses into each subkey, saving it under its full path.
            foreach (var sub in key.GetSubKeyNames())
                using (var child = key.OpenSubKey(sub))
                    put += Copy(child, hive, path + "\\" + sub);
            return put;
        }

        /// <summary>
        /// Notes the key for deletion on Dispose and returns it open. The caller must dispose it.
        /// </summary>
        public RegistryKey Create(RegistryHive hive, string path)
        {
            _created.Add(Tuple.Create(hive, path));
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                return baseKey.CreateSubKey(path);
            }
        }

        public void Delete(RegistryHive hive, string path)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                // Passing false means a key that is already missing is not an error.
                baseKey.DeleteSubKeyTree(path, false);
            }
        }

        public void Dispose()
        {
            foreach (var put in _restore)
            {
                // A restore that throws is skipped so the others still run.
                try { put(); } catch (Exception) { }
            }
            foreach (var key in _created)
            {
                // Created keys are deleted after the restores, so a key created inside a preserved
                // path is still removed at the end.
                try { Delete(key.Item1, key.Item2); } catch (Exception) { }
            }
        }
    }
}
