/*
 * Holds the hosts file text in memory and edits it line by line. GetLines reads the file from the
 * system folder's drivers\etc\hosts only on first use, then splits the cached text on CRLF.
 * DeleteLines and ToggleLines edit a copy of those lines and pass it to SaveHostsFile, which
 * rejoins it into the cached field only, so later calls see the edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Services.Interfaces.AdvancedTools;

namespace Services.AdvancedTools
{
    class HostsFileToolsDummyService : IHostsFileToolsService
    {
        /// <summary>
        /// Null until the first GetLines call, then replaced by each save.
        /// </summary>
        private string _hostsFileContent;

        public string GetHostsFileLocation()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
        }

        public IEnumerable<string> GetLines()
        {
            if (_hostsFileContent == null)
            {
                _hostsFileContent = File.ReadAllText(GetHostsFileLocation());
            }
            // Splitting "a\r\nb\r\n" gives "a", "b", "", so the trailing empty line survives a
            // later join.
            return _hostsFileContent.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();
        }

        public IEnumerable<string> DeleteLines(int startLineIndex, int count)
        {
            var lines = GetLines().ToList();
            for (int i = 0; i < count; i++)
            {
                // The same index is removed each time because later lines shift down, so
                // consecutive lines go.
                lines.RemoveAt(startLineIndex);
            }
            SaveHostsFile(lines);
            return lines;
        }

        public IEnumerable<string> ToggleLines(int startLineIndex, int count)
        {
            List<string> lines = GetLines().ToList();

            for (int currentIndex = startLineIndex; currentIndex < startLineIndex + count; currentIndex += 1)
            {
                string line = lines[currentIndex];
                // "#x" becomes "x" and "x" becomes "#x"; only one leading # is removed.
                if (line.StartsWith("#"))
                {
                    line = line.Substring(1);
                }
                else
                {
                    line = line.Insert(0, "#");
                }
                lines[currentIndex] = line;
            }
            SaveHostsFile(lines);
            return lines;
        }

        public void OpenHostsFileInNotePad()
        {
            Process.Start("notepad.exe", GetHostsFileLocation());
        }

        private void SaveHostsFile(IEnumerable<string> lines)
        {
            _hostsFileContent = string.Join("\r\n", lines);
        }

        public bool HostsFileExists()
        {
            throw new NotSupportedException();
        }
    }
}
