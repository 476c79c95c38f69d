/*
 * One switch for each registry scan area, from COM and ActiveX entries through fonts, shared DLLs,
 * startup items and file associations to type libraries, plus RaisPropertyChanged to announce
 * changes.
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
		void RaisPropertyChanged();
	}
}
