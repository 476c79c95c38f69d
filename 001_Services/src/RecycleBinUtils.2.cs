/*
 * Reports the Windows Recycle Bin's total size and item count, and empties it. When
 * CURRENT_USER_RECYCLEBIN_PATH names an existing directory, size and count come from walking that
 * folder on disk. Otherwise they fall back to the Shell.Application COM object: its namespace 10
 * items are enumerated, and GetSize recurses into folders. A separate pair of methods reads the
 * same figures through SHQueryRecycleBin, and EmptyRecycleBin calls SHEmptyRecycleBin.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Runtime;
using System.IO;
using Microsoft.Win32;
using Shell32;

namespace Services
{
    public class RecycleBinUtils
    {
        /// <summary>
        /// Each value is a separate bit, so EmptyRecycleBin can OR all three together into 0x7.
        /// </summary>
        private enum BinFlags : UInt32{
            SHERB_NOCONFIRMATION = 0x00000001,
            SHERB_NOPROGRESSUI   = 0x00000002,
            SHERB_NOSOUND        = 0x00000004
        }

        /// <summary>
        /// Static, so it is shared by every instance and must be assigned before the size or count
        /// methods can use the disk walk.
        /// </summary>
        public static string CURRENT_USER_RECYCLEBIN_PATH;

         /// <summary>
         /// Reset to zero at the start of each GetRecycleBinFileNumber call and then incremented
         /// once per item.
         /// </summary>
         private static long count;

        [DllImport("shell32.dll")]
        static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        /// <summary>
        /// The layout must match the native structure, which is why cbSize is filled from
        /// Marshal.SizeOf before every query.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct SHQUERYRBINFO
        {
            //  size of structure to use as input paramater
            public int cbSize;
            public Int64 i64Size;
            public Int64 i64NumItems;
        }

        [DllImport("shell32.dll")]
        static extern int SHEmptyRecycleBin(IntPtr hWnd, string pszRootPath, BinFlags dwFlags);

        /// <summary>
        /// A plain item returns its own Size, and a folder returns the sum over its items,
        /// recursing as deep as it goes. For example, a folder holding files of 100 and 250 bytes
        /// gives 350.
        /// </summary>
        public long GetSize(FolderItem folderItem)
        {
            if (!folderItem.IsFolder) { return folderItem.Size; }
            Shell32.Folder folder = (Shell32.Folder)folderItem.GetFolder;
            long size = 0;  
            foreach (FolderItem2 file in folder.Items()) {
                size += GetSize(file);
            }
            return size;
        }

        public long GetRecycleBinSize() {
            long size = 0;
            Type shellAppType = Type.GetTypeFromProgID("Shell.Application");
            // The shell object is late-bound through dynamic, so its member calls are resolved
            // only at run time.
            dynamic shell = Activator.CreateInstance(shellAppType);
            var recycle = shell.NameSpace(10);
            // Each top-level item goes through GetSize, so a deleted folder counts with all its
            // nested contents.
            foreach (var folderItemObj in recycle.Items())
            {
                var folderItem = (FolderItem2)folderItemObj;
                size += GetSize(folderItem);
            }
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            return size;
        }

        public long GetRecycleBinFileNumber() {
            count = 0;
            Type shellAppType = Type.GetTypeFromProgID("Shell.Application");
            dynamic shell = Activator.CreateInstance(shellAppType);
            var recycle = shell.NameSpace(10);
            // Counts top-level items only, so a deleted folder adds one. The disk walk in
            // NumberOfFilesInRecycleBin instead counts every file inside it.
            foreach (var folderItemObj in recycle.Items())
            {
                FolderItem2 folderItem = (FolderItem2)folderItemObj;
                count++;
            }
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            return count;
        }

        public int NumberOfFilesInRecycleBinObsolete()
        {
            SHQUERYRBINFO RBinfo = new SHQUERYRBINFO();
            RBinfo.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHQUERYRBINFO));
            int retval = SHQueryRecycleBin(string.Empty, ref RBinfo);
            // The 64-bit item count is narrowed to int here.
            return (int)RBinfo.i64NumItems;
        }

        public long SizeOfRecycleBinObsolete()
        {
            SHQUERYRBINFO RBinfo = new SHQUERYRBINFO();
            RBinfo.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHQUERYRBINFO));
            int retval = SHQueryRecycleBin(string.Empty, ref RBinfo);
            return RBinfo.i64Size;
        }

        public long SizeOfRecycleBin() {
            if (!string.IsNullOrEmpty(CURRENT_USER_RECYCLEBIN_PATH) && Directory.Exists(CURRENT_USER_RECYCLEBIN_PATH))
            {
                long Size = 0;
                try {
                    DirectoryInfo directoryInfo = new DirectoryInfo(CURRENT_USER_RECYCLEBIN_PATH);
                    // AllDirectories sums the length of every file in the whole tree, while
                    // directories themselves add nothing.
                    foreach (var file in directoryInfo.EnumerateFiles("*.*", SearchOption.AllDirectories))
                    {
                        Size += file.Length;
                    }
                } catch (Exception ex){
                }
                // If enumeration throws partway through, the total gathered up to that point is
                // returned.
                return Size;
            }
            else {
                return GetRecycleBinSize();         //if RBin is not found, there's a for loop iterates over it and adds size of every item
            }
		}

        public int NumberOfFilesInRecycleBin()
        {
            if (!string.IsNullOrEmpty(CURRENT_USER_RECYCLEBIN_PATH) && Directory.Exists(CURRENT_USER_RECYCLEBIN_PATH))
            {
                try {
                    int Size = 0;
                    DirectoryInfo directoryInfo = new DirectoryInfo(CURRENT_USER_RECYCLEBIN_PATH);
                    foreach (var file in directoryInfo.EnumerateFiles("*.*", SearchOption.AllDirectories))
                    {
                        Size++;
                    }
                    return Size;
                } catch (Exception ex) {
                    // Any exception during the walk makes the count 0, not a partial figure.
                    return 0;
                } 
            }
            else {
                // The long count is narrowed to int.
                return (int)GetRecycleBinFileNumber();
            }
        }

        public int EmptyRecycleBin() {
            // Returns the native call's int result unchanged, with no window handle passed.
            return SHEmptyRecycleBin(IntPtr.Zero, null, BinFlags.SHERB_NOCONFIRMATION | BinFlags.SHERB_NOPROGRESSUI | BinFlags.SHERB_NOSOUND);
        } 
    }
}
