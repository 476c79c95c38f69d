/*
 * Reads the reparse data of an app execution alias and extracts the executable path it launches.
 * TargetOf first checks the reparse-point attribute. ReadReparseData then opens the link itself
 * rather than what it points to and fetches the raw buffer with FSCTL_GET_REPARSE_POINT, and Parse
 * decodes it. Every failure along the way yields null instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Services.TrustRating
{
    /// <summary>
    /// Where a Microsoft *App execution alias* really points.
    ///
    /// <para>App execution aliases (<c>%LOCALAPPDATA%\Microsoft\WindowsApps\name.exe</c>, 0 bytes)
    /// are NTFS reparse points carrying the tag <c>IO_REPARSE_TAG_APPEXECLINK</c>.  Their reparse
    /// data records the executable the alias launches; this class reads that path so the
    /// executable, not the empty alias, is what gets rated.</para>
    /// </summary>
    public static class AppExecLink
    {
        /// <summary>IO_REPARSE_TAG_APPEXECLINK.</summary>
        public const uint Tag = 0x8000001B;

        private const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
        /// <summary>
        /// OPEN_REPARSE_POINT makes CreateFile open the reparse point itself instead of following
        /// it; BACKUP_SEMANTICS also allows a directory to be opened.
        /// </summary>
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000, FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);

        /// <summary>Full path the alias resolves to, or <c>null</c> if this isn't one. Never throws.</summary>
        public static string TargetOf(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                // Ordinary files carry no reparse point; skip them without opening.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) return null;
                // ReadReparseData returns null on any open or read failure, and Parse turns that
                // into null.
                return Parse(ReadReparseData(path));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Decodes an <c>APPEXECLINK</c> reparse-data buffer into the target path, or <c>null</c>.
        /// Public and side-effect free, so the layout can be tested on its own.
        ///
        /// Layout: u32 tag · u16 size · u16 reserved · u32 version, then NUL-terminated UTF-16
        /// strings — ordinarily 3 of them: package-id, app-user-model-id, <b>target exe</b>.
        /// </summary>
        public static string Parse(byte[] buffer)
        {
            // Shorter buffers are rejected before any header field is read.
            if (buffer == null || buffer.Length < 16) return null;
            // Other reparse types, such as symbolic links or mount points, return null here.
            if (BitConverter.ToUInt32(buffer, 0) != Tag) return null;

            // Never read past the advertised size (the 8-byte header plus the data length).
            int payloadEnd = Math.Min(buffer.Length, 8 + BitConverter.ToUInt16(buffer, 4));
            var strings = new System.Collections.Generic.List<string>();
            int off = 12;                                      // past tag · size · reserved · version
            // off + 1 < payloadEnd keeps both bytes of each UTF-16 unit inside the payload.
            while (off + 1 < payloadEnd && strings.Count < 4)  // at most four strings
            {
                int start = off;
                while (off + 1 < payloadEnd && !(buffer[off] == 0 && buffer[off + 1] == 0)) off += 2;
                strings.Add(Encoding.Unicode.GetString(buffer, start, off - start));
                off += 2;                                      // skip the terminator
            }
            // The target sits in the third string, so fewer than three means no usable target.
            if (strings.Count < 3) return null;

            var exe = strings[2];                              // [0] package · [1] app-id · [2] executable
            // The path must be at least four characters with a colon second, so C:\a.exe passes.
            if (exe.Length <= 3 || exe[1] != ':') return null; // relative / UNC / device paths aren't usable here
            return exe;
        }

        private static byte[] ReadReparseData(string path)
        {
            // Access 0 requests no read or write rights, which is enough for querying the reparse
            // data.
            using (var h = CreateFile(path, 0, 7 /*share read, write and delete*/,
                                      IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (h.IsInvalid) return null;
                var buf = new byte[16384];                     // MAXIMUM_REPARSE_DATA_BUFFER_SIZE (16 KiB)
                int got;
                // Any failure of the control call, such as the file not being a reparse point,
                // yields null.
                if (!DeviceIoControl(h, FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, buf, buf.Length, out got, IntPtr.Zero)) return null;
                // Trims the buffer to the bytes actually returned, so Parse sees only real data.
                Array.Resize(ref buf, got);
                return buf;
            }
        }
    }
}
