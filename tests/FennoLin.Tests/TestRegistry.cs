using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace FennoLin.Tests
{
    /// <summary>Keys the tests create in Mono's registry; each is deleted again on Dispose.</summary>
    public sealed class TestRegistry : IDisposable
    {
        private readonly List<Tuple<RegistryHive, string>> _created = new List<Tuple<RegistryHive, string>>();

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
                baseKey.DeleteSubKeyTree(path, false);
            }
        }

        public void Dispose()
        {
            foreach (var key in _created)
            {
                try { Delete(key.Item1, key.Item2); } catch (Exception) { }
            }
        }
    }
}
