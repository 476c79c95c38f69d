/*
 * Keeps the user's list of cookie names to preserve, backed by a text file with one name per line
 * under the main app data folder. The constructor loads the file before subscribing to collection
 * changes, so loading does not trigger writes. After that, every add, remove or clear made through
 * ExcludedCookies rewrites the whole file. Names are trimmed, lowercased and deduplicated on read
 * and on write, though the in-memory collection keeps whatever callers add. Errors are printed to
 * the console and otherwise ignored.
 */
using Services.Interfaces.Utils;
using Services.Reporsitories.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace Services.Reporsitories
{
    public class CookieExclusionListService : ICookieExclusionListService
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

        public ICollection<string> ExcludedCookies => _excludedCookies;

        private void LoadExclusionList()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var uniqueCookies = File.ReadAllLines(_filePath).Select(c => c.Trim().ToLower()).Distinct();
                    foreach (var cookie in uniqueCookies)
                    {
                        _excludedCookies.Add(cookie);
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
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                File.WriteAllLines(_filePath, _excludedCookies.Select(c => c.Trim().ToLower()).Distinct());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving exclusion list: {ex.Message}");
            }
        }
    }
}
