/*
 * Names the main per-user data folder, the one DraleRel keeps its own files in (for example the
 * cookie exclusion list). The folder is only named here; whoever writes into it creates it first.
 */
using System;
using System.IO;
using Services.Interfaces.Utils;

namespace Services.Utils
{
    /// <summary>
    /// The main data folder is DraleRel under the Local AppData folder of the user running the
    /// process, the same per-user data folder that DataFileCheck checks at start.
    /// </summary>
    public class AppDataFolderUtils : IAppDataFolderUtils
    {
        /// <summary>
        /// Folder name under Local AppData.
        /// </summary>
        private const string MainFolderName = "DraleRel";

        /// <summary>
        /// Full path of the main data folder, for example
        /// C:\Users\name\AppData\Local\DraleRel. The folder may not exist yet.
        /// </summary>
        public string GetMainAppDataFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), MainFolderName);
        }
    }
}
