/*
 * Keeps a set of excluded cookie names in an observable collection backed by a text file with one
 * name per line in the main app data folder. The constructor fills the collection from the file
 * before hooking CollectionChanged, so loading does not write the file back. After that, every
 * add, remove or clear rewrites the whole file through SaveChanges. Names are trimmed, lowercased
 * and deduplicated on load and on save, but entries added by callers keep their own form in the
 * collection until the next load. Read and write errors are printed to the console and otherwise
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using Services.Interfaces.Utils;
using System.Linq;

namespace Services.Reporsitories
{
    public class CookieExclusionListService : Interfaces.ICookieExclusionListService
    {
        private readonly string _filePath;
        private readonly ObservableCollection<string> _excludedCookies;
        private readonly IAppDataFolderUtils _appDataFolderUtils;

        public CookieExclusionListService(IAppDataFolderUtils appDataFolderUtils)
        {
            _appDataFolderUtils = appDataFolderUtils;
            _filePath = Path.Combine(_appDataFolderUtils.GetMainAppDataFolderPath(), "excludedcookies.dat");
            _excludedCookies = new ObservableCollection<string>();
            LoadExclusionList();
            _excludedCookies.CollectionChanged += OnCollectionChanged;
        }

        /// <summary>
        /// Callers change the list through this collection, and each change is saved at once.
        /// </summary>
        public ICollection<string> ExcludedCookies
        {
            get { return _excludedCookies; }
        }

        private void LoadExclusionList()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var lowercaseEntries = File.ReadAllLines(_filePath)
                        .Select(c => c.Trim().ToLower())
                        .Distinct();

                    foreach (var entry in lowercaseEntries)
                    {
                        _excludedCookies.Add(entry);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading exclusion list: {ex.Message}");
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SaveChanges();
        }

        public void SaveChanges()
        {
            try
            {
                // Creates the app data folder when it is missing and does nothing when it already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                var lowercaseEntries = _excludedCookies
                    .Select(c => c.Trim().ToLower())
                    .Distinct();
                File.WriteAllLines(_filePath, lowercaseEntries);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving exclusion list: {ex.Message}");
            }
        }
    }
}
