/*
 * Holds one spyware finding for the fixer and raises PropertyChanged whenever ShouldFix or
 * LockedOnClean is set, so listeners bound to those two see each change; the other properties
 * raise nothing when set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Services.Models.Antispyware;

namespace Services.Models
{
    /// <summary>
    /// A spyware finding as the fixer takes it: the detection and the path of the file to remove.
    /// </summary>
    public class FileSpywareErrorItem : IErrorItem
    {
        private bool _shouldFix;
        private bool _lockedOnClean;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Issue { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string RootCategory { get; set; }

        public FileSpyware FileSpyware { get; set; }
        public string Path { get; set; }

        public bool ShouldFix
        {
            get { return _shouldFix; }
            // Raises even when the new value equals the old one; CallerMemberName fills in
            // "ShouldFix" as the property name.
            set { _shouldFix = value; OnPropertyChanged(); }
        }

        public bool LockedOnClean
        {
            get { return _lockedOnClean; }
            set { _lockedOnClean = value; OnPropertyChanged(); }
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
