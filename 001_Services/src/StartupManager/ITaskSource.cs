/*
 * Scheduled task source: lists all task records, reads a task's nullable enabled state by path,
 * and sets that state.
 */
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using Services.Rescue;

namespace Services.StartupManager
{
    public interface ITaskSource
    {
        List<TaskRecord> All();
        bool? IsEnabled(string path);
        void SetEnabled(string path, bool on);
    }
}
