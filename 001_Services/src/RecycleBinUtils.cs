/*
 * Measures the current user's recycle bin in two ways and can empty it. When
 * CURRENT_USER_RECYCLEBIN_PATH names an existing folder, the size and count come from one shared
 * file scan that is cached for 30 seconds. Otherwise they come from enumerating the
 * Shell.Application recycle bin namespace. The static path must be assigned before any of these
 * calls. Emptying goes straight to shell32 without any confirmation, progress bar or sound.
 */
using Services.Utils;
using System.IO;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Shell32; 		// needs using a reference to "Microsoft Shell Control And Automation"

namespace Services
{
	
    public class RecycleBinUtils
    {
        public static string CURRENT_USER_RECYCLEBIN_PATH;

        /// <summary>SHQueryRBInfo: RecycleBin information structure</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        struct SHQUERYRBINFO
        {
            /// <summary>
            /// Must hold the struct's own marshalled size before SHQueryRecycleBin is called, as
            /// the two Obsolete methods set it.
            /// </summary>
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        };

        /// <summary>SHEmptyRecycleBin Flags</summary>
        private enum BinFlags : uint
        {
            SHERB_NOCONFIRMATION = 0x00000001, //No delete files confirmation
            SHERB_NOPROGRESSUI = 0x00000002,   //No progress bar
            SHERB_NOSOUND = 0x00000004         //No sound when empty Recycle Bin
        }

        /// <summary>
        /// Gets the RecycleBin information
        /// </summary>
        /// <param name="pszRootPath">The disk</param>
        /// <param name="pSHQueryRBInfo">The pointer to shell32!_SHQUERYRBINFO structure</param>
        [DllImport("shell32.dll")]
        static extern int SHQueryRecycleBin(string pszRootPath,
          ref SHQUERYRBINFO pSHQueryRBInfo);

        /// <summary>
        /// Empties the RecycleBin
        /// </summary>
        /// <param name="hWnd">Window handle</param>
        /// <param name="pszRootPath">The disk</param>
        /// <param name="dwFlags">RecycleFlags</param>
        [DllImport("shell32.dll")]
        static extern int SHEmptyRecycleBin(IntPtr hWnd,
          string pszRootPath, BinFlags dwFlags);

        /// <summary>
        /// Cached scan result shared by SizeOfRecycleBin and NumberOfFilesInRecycleBin; _binAt
        /// records when it was taken, in UTC.
        /// </summary>
        private List<FileInfo> _binFiles;
        private DateTime _binAt;

        private List<FileInfo> BinFiles()
        {
            // A scan at t=0 is reused by a call at t=10s, and a call at t=31s scans again.
            if (_binFiles != null && DateTime.UtcNow - _binAt < TimeSpan.FromSeconds(30)) return _binFiles;
            // The scan uses the current ScanWatchdog's token when one exists; otherwise it cannot
            // be cancelled.
            var cToken = ScanWatchdog.Current?.Token ?? CancellationToken.None;
            _binFiles = FileWalk.Files(CURRENT_USER_RECYCLEBIN_PATH, "*.*", true, "Recycle Bin", cToken, DateTime.UtcNow.AddSeconds(60), 16);
            _binAt = DateTime.UtcNow;
            return _binFiles;
        }

        /// <summary>
        /// The total size of the Recyclebin, including any files in subdirectories.
        /// </summary>
        /// <returns></returns>
        public long SizeOfRecycleBin()
        {
            // Walk the user's $Recycle.Bin directly: subfolder-inclusive and not subject to Explorer folder-view caching.
            // Falls back to Shell32 path only if the bin root isn't present (e.g. older OS / unusual configuration).
            if (!string.IsNullOrEmpty(CURRENT_USER_RECYCLEBIN_PATH) && Directory.Exists(CURRENT_USER_RECYCLEBIN_PATH))
            {
                long total = 0;
                foreach (var fi in BinFiles())
                {
                    // A file removed after the cached scan makes Length throw, so it adds nothing
                    // instead of failing the whole total.
                    try { total += fi.Length; } catch { /* ignore */ }
                }
                return total;
            }
            return GetRecycleBinSize();
        }

        public int NumberOfFilesInRecycleBin()
        {
            // Uses the same existence test as SizeOfRecycleBin, so both methods take the same
            // source.
            if (!string.IsNullOrEmpty(CURRENT_USER_RECYCLEBIN_PATH) && Directory.Exists(CURRENT_USER_RECYCLEBIN_PATH))
            {
                return BinFiles().Count;
            }
            // The shell count is a long and is narrowed to int here.
            return (int)GetRecycleBinFileNumber();
        }

        /// <summary>
        /// Plain items return their own Size, while folders return the recursive sum of their
        /// children. For example, a folder holding files of 100 and 50 bytes gives 150.
        /// </summary>
        public long GetSize(FolderItem folderItem)
        {
            if (!folderItem.IsFolder) return folderItem.Size;
            var subFolder = (Folder)folderItem.GetFolder;
            long size = 0;
            foreach (FolderItem2 subFolderItem in subFolder.Items()) size += GetSize(subFolderItem);
            return size;
        }
        
        // https://stackoverflow.com/questions/22499072/get-size-of-recycle-bin-in-all-drives?answertab=votes#tab-top
        // It seems that the recursive approach (shown in the solution) is the only way to get the actual size of the recycler.
        // I found that Windows Api function SHQueryRecycleBin will return an incorrect value when the size of Recycler gets to 2 gb.
        public long GetRecycleBinSize()
        {
            long size = 0;
            // The shell is created through late-bound COM, so the members used on it are resolved
            // at runtime.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            var recycleBin = shell.NameSpace(10);

            foreach (var recycleBinItem in recycleBin.Items())
            {
                var folderItem = (FolderItem2)recycleBinItem;
                size += GetSize(folderItem);
            }

            // Releases the shell object once enumeration has finished.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            return size;
        }


        public int EmptyRecycleBin()
        {
            // A null root path with these three flags OR'd together empties the bins on every
            // drive silently. The return value is the shell's HRESULT.
            int result = SHEmptyRecycleBin(IntPtr.Zero, null,
              BinFlags.SHERB_NOCONFIRMATION |
              BinFlags.SHERB_NOPROGRESSUI |
              BinFlags.SHERB_NOSOUND);
            _binFiles = null;
            return result;
        }
        
        /// <summary>
        /// Static, so this field is shared by every instance.
        /// </summary>
        static long count = 0;

        
        public long GetRecycleBinFileNumber()
        {
            // Resets the shared counter so each call counts from zero.
            count = 0;

            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            var recycleBin = shell.NameSpace(10);

            foreach (var recycleBinItem in recycleBin.Items())
            {
                var folderItem = (FolderItem2)recycleBinItem;
                count++;
            }

            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            return count;
        }
        


        public int NumberOfFilesInRecycleBinObsolete()
        {
            // Both Obsolete methods read a single SHQueryRecycleBin result and ignore its return
            // code.
            SHQUERYRBINFO sh = new SHQUERYRBINFO();
            sh.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHQUERYRBINFO));
            SHQueryRecycleBin(string.Empty, ref sh);
            return (int)sh.i64NumItems;
        }

        /// <summary>
        /// Returns the i64Size field filled by SHQueryRecycleBin.
        /// </summary>
        public long SizeOfRecycleBinObsolete()
        {
            SHQUERYRBINFO sh = new SHQUERYRBINFO();
            sh.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHQUERYRBINFO));
            SHQueryRecycleBin(string.Empty, ref sh);
            return sh.i64Size;
        }

    }
}
