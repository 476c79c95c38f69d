/*
 * Paths of the shell's known folders that Environment.SpecialFolder does not name, read with
 * SHGetKnownFolderPath so a folder the user moved is found where it is now.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    public static class KnownFoldersUtil
    {
        /// <summary>FOLDERID_Downloads.</summary>
        private static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags,
            IntPtr hToken, out IntPtr ppszPath);

        /// <summary>
        /// The current user's Downloads folder. When the shell can't say, the Downloads folder
        /// under the user profile is given, which is where Windows puts it unless it was moved.
        /// </summary>
        public static string GetDownloadsFolder()
        {
            try
            {
                var path = GetKnownFolder(Downloads);
                if (!string.IsNullOrEmpty(path)) return path;
            }
            catch (Exception) { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Null when the call fails. The string the shell allocates is freed with CoTaskMemFree
        /// whether or not the call succeeded.
        /// </summary>
        private static string GetKnownFolder(Guid id)
        {
            IntPtr raw = IntPtr.Zero;
            try
            {
                // Flags 0 and no token: the folder of the user this process runs as, as it is
                // now.
                var hr = SHGetKnownFolderPath(id, 0, IntPtr.Zero, out raw);
                return hr == 0 ? Marshal.PtrToStringUni(raw) : null;
            }
            finally
            {
                if (raw != IntPtr.Zero) Marshal.FreeCoTaskMem(raw);
            }
        }
    }
}
