/*
 * Turns the %TOKEN% placeholders of the scan rules into the folders they name for the user this
 * process runs as: %WINDOWS_FOLDER%, %OS_TEMP_FOLDER% (the Windows Temp folder, machine-wide),
 * %WINDOWS_TEMP_FOLDER% (this user's TEMP), %USER_FOLDER%, %USER_DESKTOP%, %START_MENU%,
 * %Startup%, %USER_LOCAL_APPDATA_FOLDER%, %EDGE_USER_LOCAL_APPDATA_FOLDER%,
 * %USER_ROAMING_APPDATA_FOLDER% and %PROGRAM_DATA_FOLDER%. Ordinary environment variables such as
 * %USERPROFILE% or %TEMP% are expanded after that. The table is built once per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Services.Interfaces;

namespace Services
{
    public class CustomPathMappingTable
    {
        private readonly ILog _logger;
        private readonly Dictionary<string, string> _table;

        public CustomPathMappingTable(ILog logger)
        {
            _logger = logger;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Tokens compare without regard to case, so %startup% and %Startup% are the same.
            _table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "%WINDOWS_FOLDER%", windows },
                { "%OS_TEMP_FOLDER%", string.IsNullOrEmpty(windows) ? "" : Path.Combine(windows, "Temp") },
                { "%WINDOWS_TEMP_FOLDER%", Path.GetTempPath() },
                { "%USER_FOLDER%", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) },
                { "%USER_DESKTOP%", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) },
                { "%START_MENU%", Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) },
                { "%Startup%", Environment.GetFolderPath(Environment.SpecialFolder.Startup) },
                { "%USER_LOCAL_APPDATA_FOLDER%", localAppData },
                // Edge (the store app) keeps its data under the user's local Packages folder.
                { "%EDGE_USER_LOCAL_APPDATA_FOLDER%", localAppData },
                { "%USER_ROAMING_APPDATA_FOLDER%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
                { "%PROGRAM_DATA_FOLDER%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) },
            };
        }

        /// <summary>
        /// The path with every known token replaced by its folder, without a trailing separator,
        /// and then environment variables expanded. A token whose folder is unknown on this
        /// machine becomes empty, so the result is not a usable path and the rule finds nothing.
        /// Example: %WINDOWS_FOLDER%\minidump gives C:\Windows\minidump. Null comes back as null.
        /// </summary>
        public string getCustomPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            try
            {
                var mapped = Regex.Replace(path, "%[A-Za-z_]+%", m =>
                {
                    string folder;
                    return _table.TryGetValue(m.Value, out folder) ? (folder ?? "").TrimEnd('\\') : m.Value;
                });
                return Environment.ExpandEnvironmentVariables(mapped);
            }
            catch (Exception e)
            {
                _logger?.Error("[getCustomPath] path=" + path + " exception=" + e.Message);
                return path;
            }
        }
    }
}
