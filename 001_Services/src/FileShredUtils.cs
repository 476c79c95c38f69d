using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Services.Models;
using Services.Interfaces;
using Services.Reporsitories;
using Autofac;
using Services.Reporsitories.Interfaces;

namespace Services
{
    /// <summary>
    /// Overwrites files with repeated byte patterns before deleting them, or sends them to the
    /// recycle bin, and records each shredded file in the clean history.
    /// </summary>
    public class FileShredUtils
    {
        #region Approach 3 - FileShred

        /// <summary>
        /// This is a relative name, so it resolves against the process working directory.
        /// </summary>
        const string _ignoredItemsFilename = "DefaultIgnored.txt";
        #region DLLImports

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);


		#endregion DLLImports

		/// <summary>
		/// Builds an array of length bytes all set to wchar. The length must fit in an int array,
		/// so files of 2 GB or more fail.
		/// </summary>
		public byte[] CreateSpecialByteArray(long length, byte wchar)
		{
			byte[] data = new byte[length];
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = wchar;
			}
			return data;
		}

		/// <summary>
		/// Writes fname once with randChar from offset 0 up to its current length. Errors are
		/// passed to the caller; otherwise the method returns false.
		/// </summary>
		public bool wipeFileWithChar(string fname, byte randChar)
		{
			bool _result = false;
			try
			{
				using (FileStream f = new FileStream(fname, FileMode.OpenOrCreate, FileAccess.ReadWrite))
				{
					long fLen = f.Length;
					byte[] _data = CreateSpecialByteArray(Math.Min(fLen, 1024 * 1024), randChar);
					for (long pos = 0; pos < fLen; pos += _data.Length)
					{
						f.Write(_data, 0, (int)Math.Min(_data.Length, fLen - pos));
					}
					f.Close();
				}
			}

			catch (Exception)
			{
				throw;
				
			}

			return _result;
		}

		/// <summary>
		/// Three passes with a value, its inverse, then the value again, for example 0x5A, 0xA5,
		/// 0x5A, then deletes the file. Always returns false.
		/// </summary>
		public bool secureWipeFile(string fname)
		{
			bool _result = false;
			try
			{
				Random r = new Random();
				byte rand = (byte)r.Next();

				wipeFileWithChar(fname, rand);
				wipeFileWithChar(fname, (byte)~rand);
				wipeFileWithChar(fname, rand);
			
				File.Delete(fname);

			}
			catch (Exception)
			{
				
			}

			return _result;
		}

		#region Partia lFile Override W rite
		/// <summary>
		/// Counts below 3 do nothing, so Simple and unknown types skip overwriting and ShredFile
		/// only deletes the file. Passes alternate between a byte and its inverse. A new byte is
		/// drawn after passes 3, 6, 9 and so on. With a count of 7: b, ~b, b, ~b, then c, ~c, c.
		/// </summary>
		public void OverrideFile(string filePath, int overrideCount)
		{
			if (overrideCount < 3)
			{
				return;
			}

			Random rand = new Random();
			byte currByte = (byte)(rand.Next() % 256);

			for (int i = 0; i < overrideCount; i++)
			{
				byte byteToWrite = currByte; // Write the same byte as current few times
				if (i % 2 != 0) // Write the inverse byte every other time - this might improve wiping on HD
				{
					byteToWrite = (byte)~byteToWrite;
				}

				byte wchar = byteToWrite;
				wipeFileWithChar(filePath, wchar);
				if (i % 3 == 0 && i != 0)
				{// Change current byte every few cycles (but skip the 1st byte, we've already generated it)
					currByte = (byte)(rand.Next() % 256);
				}
			}
		}
		#endregion


		public bool ShredFile(string filePath, ShredType shredType, ICleanHistroyRepository cleanHistroyRepository, IErrorItem error)
        {
			ILog logger = null;
			try
			{
				// The logger is optional. If resolving it fails, errors are just not logged.
				logger = Microsoft.Practices.ServiceLocation.ServiceLocator.Current.GetInstance<IContainer>().Resolve<ILog>();
				
			}
			catch (Exception)
			{

			}


			// Ignore entries match as case-insensitive substrings anywhere in the path. The ignore
			// file is read again on every call.
			if (LoadIgnoredItems().Any(i => filePath.ToLower().Contains(i.ToLower())))
			{
				return false;
			}
			try
            {

				int numberOfTimes_Overwrite = 0;

                switch (shredType)
                {
                    case ShredType.Standard:
						numberOfTimes_Overwrite = 3;
                        break;

                    case ShredType.Medium:
                        numberOfTimes_Overwrite = 7;
                        break;

                    case ShredType.Advanced:
						numberOfTimes_Overwrite = 35;
                        break;

					case ShredType.RecycleBin:
						// A recycle-bin delete returns before the history insert, so these files
						// are never logged.
						return DeleteFileToRecycleBin(filePath);


				}

				OverrideFile(filePath, numberOfTimes_Overwrite);
				File.Delete(filePath);

				//Save name of deleted file or folder to database for logging
				if (cleanHistroyRepository != null)
				{
					cleanHistroyRepository.InsertCleanItem(new ScanCleanHistoryItem
					{
						Name = filePath,
						Type = ScanCleanHistoryItemType.File,
						TimeStamp = DateTime.Now,
						Category = error != null ? error.Category : "UNKNOWN",
						RootCategory = error != null ? error.RootCategory : "UNKNOWN"
					});
				}

				return true;

			}
			catch (IOException)
            {
                // IO failures such as a locked file return false here, so callers that check for
                // IOException never see them from this method.
                return false;
            }
			catch (Exception err)
			{
				if (logger != null)
				{
					logger.Error("",err);
				}
				return false;
			}

        }


		#endregion Approach 3 - FileShred

		#region RecycleBin

		/// <summary>
		/// Delete a file to recycle bin.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		public bool DeleteFileToRecycleBin(string path)
		{
			try
			{
				FileOperationFlags flagsSilent = FileOperationFlags.FOF_SILENT | FileOperationFlags.FOF_NOCONFIRMATION | FileOperationFlags.FOF_NOERRORUI;
				SHFILEOPSTRUCT _struct = new SHFILEOPSTRUCT
				{
					wFunc = FileOperationType.FO_DELETE,
					pFrom = path + "\0" + "\0",
					fFlags = FileOperationFlags.FOF_ALLOWUNDO | flagsSilent
				};

				// A nonzero return code means the shell did not delete the file.
				int ret =  SHFileOperation(ref _struct);
				return ret == 0;
			}

			catch (Exception)
			{
				return false;
			}
		}

		[Flags]
		public enum FileOperationFlags : ushort
		{
			FOF_SILENT = 0x0004,
			FOF_NOCONFIRMATION = 0x0010,    // Don't prompt the user.
			FOF_ALLOWUNDO = 0x0040,
			FOF_SIMPLEPROGRESS = 0x0100,
			FOF_NOERRORUI = 0x0400,    // don't put up error UI
			FOF_WANTNUKEWARNING = 0x4000,    // send a warning if delete always fails and we need to Nuke the file
		}
		public enum FileOperationType : uint
		{
			FO_MOVE = 0x0001,
			FO_COPY = 0x0002,
			FO_DELETE = 0x0003,
			FO_RENAME = 0x0004,

		}
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct SHFILEOPSTRUCT
		{
			public IntPtr hwnd;
			[MarshalAs(UnmanagedType.U4)]
			public FileOperationType wFunc;
			public string pFrom;
			public string pTo;
			public FileOperationFlags fFlags;
			[MarshalAs(UnmanagedType.Bool)]
			public bool fAnyOperationsAborted;
			public IntPtr hNameMappings;
			public string lpszProgressTitle;
		}
		#endregion

		/// <summary>
		/// Loads the ignored item exclusions.
		/// Returns empty list if an exception occured.
		/// </summary>
		/// <returns></returns>
		private List<string> LoadIgnoredItems()
		{
			if (File.Exists(_ignoredItemsFilename))
			{
				try
				{
					// Blank lines are skipped. An empty entry is contained in every path, so it would
					// block all shredding.
					return File.ReadAllLines(_ignoredItemsFilename).Where(l => l.Trim().Length > 0).ToList();
				}
				catch (Exception)
				{
					return new List<string>();
				}
			}

			return new List<string>();
		}
	}
}
