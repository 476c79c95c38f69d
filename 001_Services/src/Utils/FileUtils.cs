/*
 * Where DraleRel's own files are: the per-user log folder, the folder of the running binaries, and
 * the machine-wide update folder under ProgramData, which only administrators may write to.
 */
using System;
using System.IO;

namespace Services.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// %LOCALAPPDATA%\DraleRel\logs, the folder the log files go to; made when missing.
        /// </summary>
        public static string GetLogsFolder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "logs");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The file of that name beside Services.dll, which is installed with the programs, so
        /// FennoLin.exe, DraleRel.exe and the popups are found wherever the install folder is. The
        /// file need not exist.
        /// </summary>
        public static string GetPathOfFileInSameDirectory(string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(FileUtils).Assembly.Location), fileName);
        }

        /// <summary>
        /// %ProgramData%\DraleRel\Update: downloaded updates and updates.ini. Not created here.
        /// </summary>
        public static string GetUpdateFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Update");
        }

        /// <summary>
        /// Locks the update folder to administrators and SYSTEM, everything in it included, so an
        /// installer downloaded there can't be swapped by a user before it runs elevated. The
        /// folder is made when missing. Throws when the rules can't be set.
        /// </summary>
        public static void SecureUpdateFolder()
        {
            FolderLock.Lock(GetUpdateFolder(), true);
        }
    }
}
