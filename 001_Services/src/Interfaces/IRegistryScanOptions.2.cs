/*
 * Declares the registry scan toggles, one settable boolean per registry area, plus a notify method
 * for change notification.
 */
namespace Services.Interfaces
{
    public interface IRegistryScanOptions
    {
        bool IsCOM_ActiveX_OLE_Enabled { get; set; }

        bool IsApplicationUninstallEnabled { get; set; }

        bool IsFontEnabled { get; set; }

        bool IsSharedDllEntriesEnabled { get; set; }

        bool IsApplicationPathsEnabled { get; set; }

        bool IsSoundAndAudioEnabled { get; set; }

        bool IsHelpFilesEnabled { get; set; }

        bool IsWindowsStartupItemsEnabled { get; set; }

        bool IsFile_Folder_PathReferencesEnabled { get; set; }

        bool IsProgramShortcutsEnabled { get; set; }

        bool IsFileAssociationsEnabled { get; set; }

        bool IsTypeLibrariesEnabled { get; set; }

        /// <summary>
        /// Callers and implementations must use this exact name, which differs from
        /// RaisePropertyChanged on the browser option interfaces.
        /// </summary>
        void RaisPropertyChanged();
    }
}
