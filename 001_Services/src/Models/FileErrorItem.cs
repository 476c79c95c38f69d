using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Services.Models
{
    /// <summary>
    /// A file finding as the cleaner takes it: what to delete (FileName, or the files of FolderName),
    /// what the scan counted, and after a clean what went, what was locked and what failed.
    /// </summary>
    public class FileErrorItem : IErrorItem
    {
        private bool _shouldFix;
        private bool _lockedOnClean;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ErrorId { get; set; }
        public string Issue { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string FolderName { get; set; }
        public string Files { get; set; }
        public ulong TotalSize { get; set; }
        public int FileCount { get; set; }
        public bool IncludeSubFolders { get; set; }
        public string Category { get; set; }
        public string RootCategory { get; set; }

        /// <summary>Leftover of an uninstalled program: the 24-hour age rule does not keep it.</summary>
        public bool UninstallLeftover { get; set; }

        public bool ShouldFix
        {
            get { return _shouldFix; }
            set { _shouldFix = value; OnPropertyChanged(); }
        }

        public bool LockedOnClean
        {
            get { return _lockedOnClean; }
            set { _lockedOnClean = value; OnPropertyChanged(); }
        }

        public uint CleanedFiles { get; set; }
        public long CleanedBytes { get; set; }
        public long CleanFailedFiles { get; set; }
        public bool CleanNothingThere { get; set; }

        [JsonIgnore]
        public List<FileInfo> LockedFiles { get; } = new List<FileInfo>();

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
