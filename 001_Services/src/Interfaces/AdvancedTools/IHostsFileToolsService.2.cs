/*
 * Declares operations on the hosts file: reading its lines, toggling or deleting a run of lines
 * given a start index and a count, and finding, checking and opening the file.
 */
using System.Collections.Generic;

namespace Services.Interfaces.AdvancedTools
{
    public interface IHostsFileToolsService
    {
        IEnumerable<string> ToggleLines(int startLineIndex, int count);

        IEnumerable<string> DeleteLines(int startLineIndex, int count);

        IEnumerable<string> GetLines();

        void OpenHostsFileInNotePad();

        string GetHostsFileLocation();

        bool HostsFileExists();
    }
}
