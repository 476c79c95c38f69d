/*
 * File work for a privileged process that must not be turned against another file by a link: every
 * file is opened with FILE_FLAG_OPEN_REPARSE_POINT, so a link is opened itself and refused instead
 * of followed, and the checks and the work are done on the same open handle. ReadChecked reads a
 * file for quarantine; Delete checks the content against the hash that was kept, overwrites it the
 * number of passes asked and deletes it through the handle; WriteNew makes a file that must not
 * exist yet; PinFolder holds a folder open so it can't be swapped while something is written into
 * it. Each returns a reason instead of throwing; the reasons start with a fixed phrase ("in use",
 * "the file changed", ...) that callers test.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Services.Utils
{
    public static class SafeDelete
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint DELETE = 0x00010000;
        private const uint FILE_READ_ATTRIBUTES = 0x0080;
        private const uint FILE_LIST_DIRECTORY = 0x0001;
        private const uint FILE_SHARE_READ = 0x1;
        private const uint FILE_SHARE_WRITE = 0x2;
        private const uint FILE_SHARE_DELETE = 0x4;
        private const uint CREATE_NEW = 1;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const int FileDispositionInfo = 4;

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;
        private const int ERROR_FILE_EXISTS = 80;

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_DISPOSITION_INFO
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool DeleteFile;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass,
            ref FILE_DISPOSITION_INFO info, uint bufferSize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, [Out] System.Text.StringBuilder path, uint size, uint flags);

        /// <summary>
        /// Opens the item itself, never a link's target. The handle is invalid on failure, with
        /// the Win32 error in error.
        /// </summary>
        private static SafeFileHandle Open(string path, uint access, uint share, uint disposition, out int error)
        {
            var h = CreateFile(path, access, share, IntPtr.Zero, disposition,
                FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS | FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            error = h.IsInvalid ? Marshal.GetLastWin32Error() : 0;
            return h;
        }

        private static BY_HANDLE_FILE_INFORMATION Info(SafeFileHandle h)
        {
            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(h, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return info;
        }

        /// <summary>
        /// The reason for a failed open, in the words callers test: a file held by another
        /// program is "in use".
        /// </summary>
        private static string OpenFailure(int error)
        {
            switch (error)
            {
                case ERROR_SHARING_VIOLATION:
                case ERROR_LOCK_VIOLATION:
                    return "in use by another program";
                case ERROR_FILE_NOT_FOUND:
                case ERROR_PATH_NOT_FOUND:
                    return "no such file";
                default:
                    return "couldn't be opened: " + new Win32Exception(error).Message;
            }
        }

        /// <summary>
        /// The reason a handle's item is not a plain file with one name, or null when it is.
        /// </summary>
        private static string NotPlainFile(BY_HANDLE_FILE_INFORMATION info)
        {
            if ((info.FileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0) return "a link, not a file";
            if ((info.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0) return "a folder, not a file";
            // A second hard link would let the same data be reached, and changed, under a name
            // that was never checked.
            if (info.NumberOfLinks != 1) return "more than one name (hard links)";
            return null;
        }

        /// <summary>
        /// How many names (hard links) the file has. A link is counted itself, not its target.
        /// Throws when the file can't be opened.
        /// </summary>
        public static int LinkCount(string path)
        {
            int error;
            using (var h = Open(path, FILE_READ_ATTRIBUTES, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, OPEN_EXISTING, out error))
            {
                if (h.IsInvalid) throw new Win32Exception(error);
                return (int)Info(h).NumberOfLinks;
            }
        }

        /// <summary>
        /// The number of overwrite passes for a shred method; 0 (delete only) for Simple and for
        /// the Recycle Bin, which a service has no user's bin for.
        /// </summary>
        public static int PassesFor(ShredType shred)
        {
            return ShredTypes.Overwrites(shred);
        }

        /// <summary>
        /// The file's bytes, or null with the reason in why when it is a link, a folder, has more
        /// than one name, is larger than maxBytes or can't be read. Others may keep it open for
        /// reading and writing (a running detection usually is), but it can't be renamed or
        /// deleted while it is read.
        /// </summary>
        public static byte[] ReadChecked(string path, long maxBytes, out string why)
        {
            why = null;
            try
            {
                int error;
                using (var h = Open(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING, out error))
                {
                    if (h.IsInvalid) { why = OpenFailure(error); return null; }
                    var info = Info(h);
                    why = NotPlainFile(info);
                    if (why != null) return null;
                    var size = ((long)info.FileSizeHigh << 32) | info.FileSizeLow;
                    if (size > maxBytes) { why = "larger than " + maxBytes + " bytes"; return null; }
                    using (var stream = new FileStream(h, FileAccess.Read))
                    using (var copy = new MemoryStream((int)size))
                    {
                        stream.CopyTo(copy);
                        return copy.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                why = "unreadable: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Deletes the file when it is still what was checked: a plain file with one name whose
        /// SHA-256 equals expectedSha256 (hex, any case; null skips the content check). It is
        /// opened for this program alone, overwritten passes times when passes is above 0, and
        /// deleted through the same handle, so no other file can take its place in between.
        /// Null when deleted; otherwise the reason, starting "in use" for a file held by another
        /// program and "the file changed" for a hash that no longer matches.
        /// </summary>
        public static string Delete(string path, string expectedSha256, int passes)
        {
            try
            {
                int error;
                var access = GENERIC_READ | DELETE | (passes > 0 ? GENERIC_WRITE : 0);
                using (var h = Open(path, access, 0, OPEN_EXISTING, out error))
                {
                    if (h.IsInvalid) return OpenFailure(error);
                    var why = NotPlainFile(Info(h));
                    if (why != null) return why;
                    using (var stream = new FileStream(h, passes > 0 ? FileAccess.ReadWrite : FileAccess.Read))
                    {
                        if (!string.IsNullOrEmpty(expectedSha256))
                        {
                            string actual;
                            using (var sha = SHA256.Create())
                                actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                                return "the file changed since it was checked";
                        }
                        Overwrite(stream, passes);
                        var disposition = new FILE_DISPOSITION_INFO { DeleteFile = true };
                        if (!SetFileInformationByHandle(h, FileDispositionInfo, ref disposition, (uint)Marshal.SizeOf(typeof(FILE_DISPOSITION_INFO))))
                            return "couldn't be deleted: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    }
                }
                // The file goes when its last handle closes, which was the one above.
                return null;
            }
            catch (Exception e)
            {
                return "couldn't be deleted: " + e.Message;
            }
        }

        /// <summary>
        /// Each pass writes one byte value over the whole length, the odd passes its complement,
        /// with a new random value every third pass, and flushes to disk before the next.
        /// </summary>
        private static void Overwrite(FileStream stream, int passes)
        {
            if (passes < 1) return;
            var random = new Random();
            var value = (byte)random.Next(256);
            var length = stream.Length;
            var buffer = new byte[64 * 1024];
            for (var pass = 0; pass < passes; pass++)
            {
                if (pass % 3 == 0 && pass != 0) value = (byte)random.Next(256);
                var b = pass % 2 != 0 ? (byte)~value : value;
                for (var i = 0; i < buffer.Length; i++) buffer[i] = b;
                stream.Position = 0;
                for (long done = 0; done < length; )
                {
                    var n = (int)Math.Min(buffer.Length, length - done);
                    stream.Write(buffer, 0, n);
                    done += n;
                }
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Writes bytes to a new file at path; an existing file, or a link, is never written
        /// through. With create the missing folders are made first. The folder is held open
        /// (PinFolder) while the file is made. Null when written, otherwise the reason.
        /// </summary>
        public static string WriteNew(string path, byte[] bytes, bool create = false)
        {
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (create && !string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                string why;
                using (var pin = PinFolder(folder, out why))
                {
                    if (pin == null) return why;
                    int error;
                    using (var h = Open(path, GENERIC_WRITE, 0, CREATE_NEW, out error))
                    {
                        if (h.IsInvalid)
                            return error == ERROR_FILE_EXISTS ? "already there" : OpenFailure(error);
                        using (var stream = new FileStream(h, FileAccess.Write))
                        {
                            stream.Write(bytes ?? new byte[0], 0, bytes?.Length ?? 0);
                            stream.Flush(true);
                        }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return "couldn't be written: " + e.Message;
            }
        }

        /// <summary>
        /// Holds the folder open without delete sharing, so it can't be renamed, removed or
        /// replaced by a link until the handle is disposed. Null, with the reason in why, when the
        /// folder is a link, is reached through a link (its real path differs from the one given)
        /// or can't be opened.
        /// </summary>
        public static SafeFileHandle PinFolder(string folder, out string why)
        {
            why = null;
            SafeFileHandle h = null;
            try
            {
                var full = Path.GetFullPath(folder).TrimEnd('\\');
                int error;
                h = Open(full, FILE_LIST_DIRECTORY | FILE_READ_ATTRIBUTES, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING, out error);
                if (h.IsInvalid) { why = OpenFailure(error); h.Dispose(); return null; }
                var info = Info(h);
                if ((info.FileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0) { why = "the folder is a link"; h.Dispose(); return null; }
                if ((info.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == 0) { why = "not a folder"; h.Dispose(); return null; }
                // The name Windows resolved the handle to: a junction higher up shows as a
                // different path.
                var sb = new System.Text.StringBuilder(1024);
                var n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
                if (n == 0 || n >= sb.Capacity) { why = "the folder's real path couldn't be read"; h.Dispose(); return null; }
                var real = sb.ToString();
                if (real.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) real = @"\\" + real.Substring(8);
                else if (real.StartsWith(@"\\?\", StringComparison.Ordinal)) real = real.Substring(4);
                if (!string.Equals(real.TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase))
                {
                    why = "a link on the way (" + real + ")";
                    h.Dispose();
                    return null;
                }
                return h;
            }
            catch (Exception e)
            {
                why = "couldn't be opened: " + e.Message;
                h?.Dispose();
                return null;
            }
        }
    }
}
