/*
 * Hosts file tools: reads the lines, toggles or deletes a range given by start index and count
 * with each call returning lines, and opens or locates the file.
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
