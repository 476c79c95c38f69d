/*
 * Bindable scan finding: issue text, description, fix selection, clean lock and categories,
 * raising property change notifications.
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
