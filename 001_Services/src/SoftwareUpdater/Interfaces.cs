/*
 * Interfaces through which the software updater reaches the system: installed program listing,
 * process control, user shell actions and Windows Update search, each replaceable behind its
 * interface.
 */
using System.Collections.Generic;

namespace Services.SoftwareUpdater
{
    public interface IInstalledPrograms
    {
        List<InstalledProgram> List();
    }

    /// <summary>
    /// AskToClose, IsRunning, Kill and Sleep let a caller ask a process to close, poll it, force
    /// it, and wait between polls.
    /// </summary>
    public interface IProgramProcesses
    {
        List<ProgramProcess> List();
        void AskToClose(int pid);
        bool IsRunning(int pid);
        void Kill(int pid);
        void Sleep(System.TimeSpan t);
    }

    public interface IUserShell
    {
        bool LaunchAsUser(string file, string args);
        bool OpenUri(string uri);
        bool TaskExists(string pattern);
        bool RunTask(string pattern);
        string AppPath(string exeName);
        bool FileExists(string path);
    }

    public interface IWindowsUpdateSearch
    {
        List<WindowsUpdateItem> Search();
    }
}
