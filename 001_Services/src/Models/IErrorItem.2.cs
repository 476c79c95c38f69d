/*
 * Declares a scan result item. It has a read-only issue and description, a settable ShouldFix
 * choice, a lock flag and two category names, and it raises change notification.
 */
using System.ComponentModel;

namespace Services.Models
{
    public interface IErrorItem : INotifyPropertyChanged
    {
        string Issue { get; }

        string Description { get; }

        bool ShouldFix { get; set; }

        bool LockedOnClean { get; set; }

        string Category { get; set; }

        string RootCategory { get; set; }
    }
}
