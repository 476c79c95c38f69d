/*
 * Removes files for the cleaner in one of two ways. FileShredUtils.ShredFile either hands the path
 * to the Windows shell's SHFileOperation with undo allowed, which moves the file to the Recycle
 * Bin, or overwrites its contents several times with a repeated byte, deletes it and records the
 * removal in the clean history. ShredTypes turns stored setting values and menu or combo indexes
 * into a ShredType and gives the number of overwrite passes for each type. Paths matched by
 * ScanExclusions are never touched, and failures come back as a false result instead of being
 * thrown.
 */
#region Usings

using Autofac;
using Microsoft.Practices.ServiceLocation;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

#endregion

namespace Services
{
    public class FileShredUtils
    {
        #region File Shredder

        // Use P/Invoke to create a SHFILEOPSTRUCT structure...
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEOPSTRUCT
        {
            /// <summary>
            /// The fields are marshaled sequentially, so their order and sizes must match the
            /// native shell structure exactly. That is why wFunc is sent as a 4-byte unsigned value
            /// and fFlags stays a 16-bit value.
            /// </summary>
            public IntPtr hwnd;
            [MarshalAs(UnmanagedType.U4)]
            public FileOperationType wFunc;
            /// <summary>
            /// The shell reads pFrom as a list of strings, each ending in a null character, with
            /// one more null closing the list, so callers must append the terminators themselves.
            /// </summary>
            public string pFrom;
            public string pTo;
            public FileOperationFlags fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        // Import SHFileOperation from shell32.dll...
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        // Enumeration that determines which operation we are specifying...
        public enum FileOperationType : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
            FO_RENAME = 0x0004
        }

        // Enumeration that determines the specifics of the operation...
        [Flags]
        public enum FileOperationFlags : ushort
        {
            FOF_SILENT = 0x0004,
            FOF_NOCONFIRMATION = 0x0010,
            /// <summary>
            /// FOF_ALLOWUNDO is what makes FO_DELETE send the file to the Recycle Bin instead of
            /// removing it outright.
            /// </summary>
            FOF_ALLOWUNDO = 0x0040,
            FOF_SIMPLEPROGRESS = 0x0100,
            FOF_NOERRORUI = 0x0400,
            FOF_WANTNUKEWARNING = 0x4000
        }

        /// <summary>
        /// Fills a buffer the size of the whole file with one byte value, so a single write covers
        /// the file from start to end. A length of 0 gives an empty array.
        /// </summary>
        public byte[] CreateSpecialByteArray(long length, byte wchar)
        {
            var randByteArr = new byte[length];
            for (var i = 0; i < randByteArr.Length; i++)
                randByteArr[i] = wchar;

            return randByteArr;
        }

        public bool wipeFileWithChar(string fname, byte randChar)
        {
            var retVal = false;
            try
            {
                // OpenOrCreate means a missing path is created as an empty file instead of
                // failing. A new stream starts at position 0 and the write stops at the old
                // length, so the file keeps its size while every byte is replaced. Any exception
                // is swallowed.
                using (var stream = new FileStream(fname, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    var fileLen = stream.Length;
                    var buffer = CreateSpecialByteArray(Math.Min(fileLen, 1024 * 1024), randChar);
                    for (long pos = 0; pos < fileLen; pos += buffer.Length)
                        stream.Write(buffer, 0, (int)Math.Min(buffer.Length, fileLen - pos));
                    stream.Close();
                    retVal = true;
                }
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        /// <summary>
        /// Makes three passes (a random byte, its bitwise complement, then the first byte again)
        /// and then deletes the file. Any failure, including one from the delete, is swallowed.
        /// </summary>
        public bool secureWipeFile(string fname)
        {
            var retVal = false;
            try
            {
                var rand = new Random();
                var randChar = (byte)rand.Next();
                var bufRandChar = wipeFileWithChar(fname, randChar);
                var bufRandCompChar = wipeFileWithChar(fname, (byte)~randChar);
                var bufRandNull = wipeFileWithChar(fname, randChar);

                File.Delete(fname);
            }
            catch (Exception)
            {

            }
            return retVal;
        }

        /// <summary>
        /// Alternates one random byte and its complement on successive passes and draws a fresh
        /// byte after zero-based passes 3, 6, 9 and so on. For overrideCount 7 with bytes r0, r1
        /// and r2, the passes write r0, ~r0, r0, ~r0, r1, ~r1, r1. Counts below 1 write nothing.
        /// </summary>
        public void OverrideFile(string filePath, int overrideCount)
        {
            if (overrideCount < 1)
            {
                return;
            }

            var random = new Random();
            var randChar = (byte)((random.Next()) % 256);

            for (var count = 0; count < overrideCount; count++)
            {
                var value = randChar;
                if (count % 2 != 0)
                {
                    value = (byte)~value;
                }

                if (!wipeFileWithChar(filePath, value))
                {
                    throw new IOException("Overwrite pass failed: " + filePath);
                }

                if (count % 3 == 0 && count != 0)
                {
                    randChar = (byte)((random.Next()) % 256);
                }
            }
        }

        /// <summary>
        /// The logger is resolved through the service locator on each call. If that fails,
        /// unexpected errors below simply go unlogged.
        /// </summary>
        public bool ShredFile(string filePath, ShredType shredType, ICleanHistroyRepository cleanHistroyRepository, IErrorItem error)
        {
            ILog logger = null;
            try
            {
                logger = ServiceLocator.Current.GetInstance<IContainer>().Resolve<ILog>();
            }
            catch (Exception)
            {             
            }

            // Excluded paths return false before the shred type is looked at, so even Recycle Bin
            // moves are refused for them.
            if (Services.Utils.ScanExclusions.IsExcluded(filePath))
            {
                return false;
            }

            try
            {
                // For any type other than OnePass, Standard or Medium this is 0. OverrideFile then
                // writes nothing, so the file is only deleted.
                var overrideCount = ShredTypes.Overwrites(shredType);

                // Recycle Bin moves return whether the shell moved the file and write no
                // clean-history entry.
                if (shredType == ShredType.RecycleBin)
                {
                    return DeleteFileToRecycleBin(filePath);
                }

                OverrideFile(filePath, overrideCount);

                // Deletion runs only after all overwrite passes have finished.
                File.Delete(filePath);

                // History is written only when a repository is given and the delete succeeded.
                // Without an error item, both categories are stored as UNKNOWN.
                if (cleanHistroyRepository != null)
                {
                    var item = new ScanCleanHistoryItem
                    {
                        Name = filePath,
                        Type = ScanCleanHistoryItemType.File,
                        TimeStamp = DateTime.Now,
                        Category = error != null ? error.Category : "UNKNOWN",
                        RootCategory = error != null ? error.RootCategory : "UNKNOWN"
                    };

                    cleanHistroyRepository.InsertCleanItem(item);
                }

                return true;
            }
            catch (IOException)
            {
                // Access/sharing errors are expected when a file is locked: skip silently.
                return false;
            }
            catch (Exception ex)
            {
                // logger is null when the locator could not resolve ILog; in that case the failure
                // returns false with no log entry.
                if (logger != null)
                {
                    logger.Error("", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// True when the shell's return code is zero; fAnyOperationsAborted is not read.
        /// </summary>
        public bool DeleteFileToRecycleBin(string path)
        {
            try
            {
                const FileOperationFlags flags =
                    FileOperationFlags.FOF_SILENT |
                    FileOperationFlags.FOF_NOCONFIRMATION |
                    FileOperationFlags.FOF_NOERRORUI;

                // The path gets two explicit null characters, and marshaling adds its own
                // terminator, so the shell's list is closed. The silent, no-confirmation and
                // no-error-UI flags keep the shell from showing any dialog.
                var fs = new SHFILEOPSTRUCT
                {
                    wFunc = FileOperationType.FO_DELETE,
                    pFrom = path + '\0' + '\0',
                    fFlags = FileOperationFlags.FOF_ALLOWUNDO | flags
                };

                return SHFileOperation(ref fs) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Ignored Items File Utils

        /// <summary>
        /// The file name is read from IgnoreMatcher.DefaultFile on every access.
        /// </summary>
        private static String _ignoredItemsFilename
        {
            get { return IgnoreMatcher.DefaultFile; }
        }

        /// <summary>
        /// Loads ignored items list from the ignore file.
        /// </summary>
        /// <returns>Ignored items list</returns>
        private List<string> LoadIgnoredItems()
        {
            // Each line of the file is one entry, kept as written. A missing or unreadable file
            // yields an empty list.
            if (File.Exists(_ignoredItemsFilename))
            {
                try
                {
                    return File.ReadAllLines(_ignoredItemsFilename).ToList();
                }
                catch (Exception)
                {
                }
            }

            return new List<string>();
        }
        #endregion
    }

    // Maps stored values and menu/settings indexes to shred types. The stored
    // values are historical; 3 means "Medium".
    public static class ShredTypes
    {
        public static ShredType FromSaved(int saved)
        {
            // 3 is Medium.
            if (saved == 3) return ShredType.Medium;

            // Any other value that is a defined ShredType member is cast directly. Undefined
            // numbers, such as a corrupted setting, fall back to Simple.
            return Enum.IsDefined(typeof(ShredType), saved) ? (ShredType)saved : ShredType.Simple;
        }

        // Order of the items of the shredder context menu.
        public static ShredType ForShredderIndex(int index)
        {
            // The shredder menu has no Simple entry, and any index outside 0 to 2 gives OnePass.
            switch (index)
            {
                case 0: return ShredType.OnePass;
                case 1: return ShredType.Standard;
                case 2: return ShredType.Medium;
                default: return ShredType.OnePass;
            }
        }

        // Order of the settings combo, Simple first.
        public static ShredType ForSettingsIndex(int index)
        {
            // Index 0 and any out-of-range index give Simple.
            switch (index)
            {
                case 1: return ShredType.OnePass;
                case 2: return ShredType.Standard;
                case 3: return ShredType.Medium;
                default: return ShredType.Simple;
            }
        }

        public static int SettingsIndexOf(ShredType t)
        {
            // This is the inverse of ForSettingsIndex for its four types. Any other type, such as
            // RecycleBin, maps to 0 and so reads back as Simple.
            switch (t)
            {
                case ShredType.OnePass: return 1;
                case ShredType.Standard: return 2;
                case ShredType.Medium: return 3;
                default: return 0;
            }
        }

        public static int Overwrites(ShredType t)
        {
            // These counts drive OverrideFile. For example, Standard writes three passes: r, ~r,
            // r.
            switch (t)
            {
                case ShredType.OnePass: return 1;
                case ShredType.Standard: return 3;
                case ShredType.Medium: return 7;
            }
            return 0;
        }
    }
}
