/*
 * Software updater enums: how an app updates itself and what that attempt produced, update
 * importance, Windows Update state, and WingetTableKind.
 */
namespace Services.SoftwareUpdater
{
    public enum SelfUpdateKind { Open, Task, Uri, Page }

    public enum SelfUpdateOutcome { OpenedUpdatePage, OpenedProgram, TaskStarted, OpenedPage, Failed }

    public enum UpdateImportance { None, Low, Medium, High }

    public enum WindowsUpdateState { Found, NotChecked, Off }

    public enum WingetTableKind { English, OtherLanguage, NoTable }
}
