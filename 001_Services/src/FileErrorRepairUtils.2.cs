/*
 * Carries out the cleaning step for scanned FileErrorItem entries. It deletes stray shortcut
 * files, empties the recycle bin, and removes files that match a folder and name pattern. It also
 * wipes browser history, either by shredding a history file or by running DELETE statements
 * against its SQLite database. File removals go through the one FileShredUtils instance made in
 * the constructor, which overwrites and deletes by shred type, skips paths in its
 * DefaultIgnored.txt list and records each removal in the clean history repository;
 * DeleteFolderIfEmpty then prunes the folder left behind. Each public method catches its own
 * failures and returns false or 0, after attaching the item's fields to the exception Data for
 * logging or crash reporting.
 */
using Autofac;
using Serilog;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Utils;
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Services;
using Services.Infrastructure;
using SharpRaven.Data;

namespace Services
{
	/// <summary>
	/// Utils class used to handle deletion operations
	/// </summary>
	public class FileErrorRepairUtils
    {

        private readonly ILog _logger;
        private readonly IApplicationSettings _applicationSettings;
		private readonly ICleanHistroyRepository _cleanHistroyRepository;
		/// <summary>
		/// Created in the constructor rather than injected. ShredFile resolves its own logger
		/// through the service locator and reads DefaultIgnored.txt relative to the current
		/// directory.
		/// </summary>
		FileShredUtils _fileShredUtils;
		public FileErrorRepairUtils(ILog logger, IApplicationSettings applicationSettings, ICleanHistroyRepository cleanHistroyRepository)
        {
            _logger = logger;
            _applicationSettings = applicationSettings;
			_cleanHistroyRepository = cleanHistroyRepository;
			_fileShredUtils = new FileShredUtils();
                      
        }

        /// <summary>
		/// Repairs an invalid short cut.
		/// </summary>
		/// <param name="_item">The invalid shortcut.</param>
		/// <returns></returns>
		public bool repairInvalidShortcut(FileErrorItem _item)
        {
            bool _result = false;
            try
            {
				// Uses a plain File.Delete rather than ShredFile, so no overwrite pass, ignore
				// list or history entry applies. The result is true only when the file existed and
				// is gone afterwards; a missing file gives false.
				if (System.IO.File.Exists(_item.FileName))
				{
					System.IO.File.Delete(_item.FileName);
					if (!System.IO.File.Exists(_item.FileName))
					{
						_result = true;
					}
				}

				return _result;
            }
            catch (Exception err)
            {

				// Any exception gets the item fields attached, is crash-reported and traced, and
				// the method returns false.
				AddFileErrorItemDataToException(_item, err);
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[repairInvalidShortcut]  Exception=" + err.Message);
				return _result;
            }
        }
        /// <summary>
		/// Cleans the recycle bin.
		/// </summary>
		/// <returns></returns>
		public bool cleanRecycleBin()
        {
            try
            {
				// Failures while emptying are reported and traced, and the method still returns
				// true.
				RecycleBinUtils recycle = new RecycleBinUtils();
                    recycle.EmptyRecycleBin();
                               
            }
            catch (Exception err)
            {
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[cleanRecycleBin]  Exception=" + err.Message);
            }

            return true;
        }



		public uint genericCleanFiles(FileErrorItem _item, CancellationToken cancellationToken)
		{
			try
			{
				GenericFileScanUtils utils = new GenericFileScanUtils(_logger);
				// FolderName is the root and FileName the search pattern. An exception here is
				// only traced, not crash-reported, and yields 0.
				uint count_delete = utils.DeleteAllFilesFromFolder(_item.FolderName, _item.FileName, _item.IncludeSubFolders, false,true, cancellationToken);

				return count_delete;
			}
			catch (Exception err)
			{
				_logger.Trace("[genericCleanFiles]  Exception=" + err.Message);
			}

			return 0;
		}


		public uint DeleteFilesFromFileErrorItem(FileErrorItem fileErrorItem, CancellationToken cancellationToken)
		{
			_logger.Trace("[FileErrorRepairUtils.cs] fileErrorItem: "+fileErrorItem.Description+ ","+ fileErrorItem.FileCount);
			uint deletedFiles= 0;
			try
			{
				// Paths are lower-cased before every lookup in this set. If the root folder itself
				// is listed, the item is skipped and 0 is returned.
				var ignoredFiles = RegistryUtils.GetIgnoredFilesSettings(true);

				DirectoryInfo d = new DirectoryInfo(fileErrorItem.FolderName);

				if (ignoredFiles.Contains(d.FullName.ToLower()))
				{
					return deletedFiles;
				}
				// The enumeration sits outside the per-file try. A missing or unreadable
				// FolderName therefore ends in the outer catch, which returns 0. FileName acts as
				// a search pattern, for example *.tmp.
				foreach (FileInfo file in d.EnumerateFiles(fileErrorItem.FileName))
				{
					// The OperationCanceledException thrown here is caught by the outer catch, so
					// cancellation returns the count reached so far instead of propagating.
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						if (!ignoredFiles.Contains(file.FullName.ToLower()))
						{
							// The read-only flag is cleared only for files that are not excluded.
							if (file.IsReadOnly)
							{
								file.IsReadOnly = false;
							}
							_fileShredUtils.ShredFile(file.FullName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, fileErrorItem);

							// This receives the file path, so it tests the file's parent folder.
							// That folder is removed only once no file remains anywhere beneath
							// it.
							DeleteFolderIfEmpty(file.FullName);

							// Each non-excluded file handed to ShredFile is counted, whatever
							// ShredFile returns. ShredFile returns false without throwing on IO
							// failures and for paths matched by its own ignore list.
							deletedFiles++;
						}
						else
						{
							_logger.Trace("[FileErrorRepairUtils.cs] Skipping excluded file: " + file.FullName.ToString());
						}
					}
					catch (IOException ioEx)
					{

						// Only the IOException handler records locks. An
						// UnauthorizedAccessException is just traced, and the loop moves on to the
						// next file.
						AddFileErrorItemDataToException(fileErrorItem, ioEx);
						//Extra fileerroritem values
						ioEx.Data.Add("VARS[deletedFiles]", deletedFiles);
						_logger.Trace("[DeleteFilesFromFileErrorItem]  Exception=" + ioEx.Message, ioEx);

						// Locking is detected from the Win32 sharing and lock violation codes in
						// the exception HResult, which do not depend on the message language.
						if((ioEx.HResult & 0xFFFF) == 32 || (ioEx.HResult & 0xFFFF) == 33)
						{
							//Mark as locked
							fileErrorItem.LockedOnClean = true;

							//Add Locked File
							fileErrorItem.LockedFiles.Add(file);

						}

					}
					catch (UnauthorizedAccessException uaEx)
					{
						_logger.Trace("[DeleteFilesFromFileErrorItem]  Exception=" + uaEx.Message, uaEx);
					}

				}

				// Top-level files are always handled first; subfolders follow only when
				// IncludeSubFolders is set.
				if (fileErrorItem.IncludeSubFolders)
				{
					_logger.Trace("[FileErrorRepairUtils.cs] Including subfolders...");

					// With AllDirectories, every nested subfolder is visited; one that is skipped
					// here also has its own children skipped below.
					foreach (DirectoryInfo d2 in d.EnumerateDirectories("*", SearchOption.AllDirectories))
					{
						cancellationToken.ThrowIfCancellationRequested();
						// A subfolder is excluded when it or any folder above it is in the ignore
						// set; its files are compared one by one in the inner loop.
						if (!ignoredFiles.Contains(d2.FullName.ToLower()) && !ignoredFiles.Any(i => !string.IsNullOrEmpty(i) && d2.FullName.ToLower().StartsWith(i.TrimEnd('\\') + "\\", StringComparison.Ordinal)))
						{
							// Example: with the ignore entry c:\temp\cache\, the subfolder
							// C:\Temp\Cache\A lower-cases to c:\temp\cache\a and is skipped. The
							// appended separator keeps c:\temp\cachex from matching.
							foreach (FileInfo file in d2.EnumerateFiles(fileErrorItem.FileName))
							{
								cancellationToken.ThrowIfCancellationRequested();
								try
								{
									// These are the same per-file steps as the top-level loop:
									// skip excluded paths, clear read-only, shred, prune the
									// folder and count.
									if (!ignoredFiles.Contains(file.FullName.ToLower()))
									{
										if (file.IsReadOnly)
										{
											file.IsReadOnly = false;
										}
										_fileShredUtils.ShredFile(file.FullName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, fileErrorItem);
										DeleteFolderIfEmpty(file.FullName);
										deletedFiles++;
									}
									else
									{
										_logger.Trace("[FileErrorRepairUtils.cs] Skipping excluded subdirFile: " + file.FullName.ToString());
									}
								}
								catch (IOException ioEx)
								{
									AddFileErrorItemDataToException(fileErrorItem, ioEx);
									//Extra fileerroritem values
									ioEx.Data.Add("VARS[deletedFiles]", deletedFiles);
									_logger.Trace("[DeleteFilesFromFileErrorItem - Sub]  Exception=" + ioEx.Message, ioEx);

									// This is the same lock test as the top-level loop, checking
									// the low 16 bits of HResult for 32 or 33.
									if ((ioEx.HResult & 0xFFFF) == 32 || (ioEx.HResult & 0xFFFF) == 33)
									{
										//Mark as locked
										fileErrorItem.LockedOnClean = true;

										//Add Locked File
										fileErrorItem.LockedFiles.Add(file);

									}
								}
								catch (UnauthorizedAccessException uaEx)
								{
									_logger.Trace("[DeleteFilesFromFileErrorItem - Sub]  Exception=" + uaEx.Message, uaEx);
								}
							}
						}



					}
				}

				return deletedFiles;
			}
			catch (Exception err)
			{
				// Failures outside the per-file handlers, including cancellation and enumeration
				// errors, are traced with the item data. The partial count is still returned.
				AddFileErrorItemDataToException(fileErrorItem, err);
				//Extra fileerroritem values
				err.Data.Add("VARS[deletedFiles]", deletedFiles);
				_logger.Trace("[DeleteFilesFromFileErrorItem - Root]  Exception=" + err.Message, err);
			}
			return deletedFiles;

		}


		public uint genericDeleteFile(FileErrorItem _item, bool combineFileAndFolder = false, ShredType? shredType=null)
        {
			try
			{ 
				_logger.Trace("[genericDeleteFile] Deleting file="+_item.FileName);

				// By default FileName must already be a full path. With combineFileAndFolder,
				// FolderName C:\a and FileName b.txt give C:\a\b.txt.
				string path_to_delete = _item.FileName;
				if (combineFileAndFolder)
				{
					path_to_delete = System.IO.Path.Combine(_item.FolderName, _item.FileName);
				}

				if (File.Exists(path_to_delete))
                {

                    FileInfo info = new FileInfo(path_to_delete);
                    if (info.IsReadOnly)
                    {
                        info.IsReadOnly = false;
                    }

					// An explicit shredType wins. Otherwise the configured FileDeleteOption is
					// used, so the Simple initial value is always replaced.
					ShredType type = ShredType.Simple;
					if (shredType!=null)
					{
						type = shredType.Value;
					} else
					{
						type = _applicationSettings.FileDeleteOption;
					}
					_fileShredUtils.ShredFile(path_to_delete, type, _cleanHistroyRepository, _item);
					DeleteFolderIfEmpty(path_to_delete);
				}
			
				// The method returns 1 whenever no exception escapes. That includes a file that
				// did not exist and a ShredFile call that returned false.
				return 1;

            }
            catch (IOException ioEx)
			{
				
				//Add parameters used
				ioEx.Data.Add("PARAMS[combineFileAndFolder]", combineFileAndFolder);
				// IOExceptions are traced but not crash-reported. A lock is recognised only by the
				// message text containing another process, and 0 is returned.
				AddFileErrorItemDataToException(_item, ioEx);
				_logger.Trace("[genericDeleteFile]  Exception="+ioEx.Message, ioEx);

				//Check if the file is being used by another process.
				//If true mark our fileerror item as locked_on_clean
				//Otherwise the problem is unknown.
				if (ioEx.Message.Contains("another process"))
				{
					_item.LockedOnClean = true;
					
				}
				return 0;
			}

            catch (Exception err)
            {
				//Add parameters used
				err.Data.Add("PARAMS[combineFileAndFolder]", combineFileAndFolder);
				AddFileErrorItemDataToException(_item, err);
				// All other exceptions are crash-reported as well as traced, and 0 is returned.
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[genericDeleteFile]  Exception=" + err.Message);
                                
				return 0;
            }
        }

       
        /// <summary>
		/// Clears the Firefox download history.
		/// </summary>
		/// <param name="_item">The _item.</param>
		/// <returns></returns>
		public bool clearFirefoxDownloadHistory(FileErrorItem _item)
        {
            try
            {
				SQLiteUtils utils = new SQLiteUtils(_logger);
				// This uses FolderName and SQLiteUtils' dedicated Firefox method, unlike the other
				// history methods. The first statement removes every row in moz_annos; the second
				// removes only visits with visit_type 7. If the first throws, the second never
				// runs.
				utils.clearFirefoxDownloadHistory(_item.FolderName, "DELETE FROM moz_annos", "");
				utils.clearFirefoxDownloadHistory(_item.FolderName, "DELETE FROM moz_historyvisits WHERE visit_type=7", "");

				return true;
            }
            catch (Exception err)
            {
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearFirefoxDownloadHistory]  Exception=" + err.Message);
				return false;
            }
        }

        /// <summary>
		/// Clears the Firefox URL history by deleting all the unbookmarked URLs in
		/// moz_places
		/// </summary>
		/// <param name="_item">The _item.</param>
		/// <returns></returns>
		public bool clearFirefoxURLHistory(FileErrorItem _item)
        {
            try
            {
				SQLiteUtils utils = new SQLiteUtils(_logger);
				// The LEFT JOIN keeps any place referenced by moz_bookmarks. For example, with
				// places 1, 2 and 3 and one bookmark whose fk is 2, places 1 and 3 are deleted.
				utils.performSQLiteAction(_item.FileName, "DELETE FROM moz_places WHERE id IN (SELECT t1.id FROM moz_places t1 LEFT JOIN moz_bookmarks t2 ON t2.fk = t1.id WHERE t2.fk IS NULL);", "");
				return true;
            }
            catch (Exception err)
            {
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearFirefoxURLHistory]  Exception=" + err.Message);
				return false;
            }
        }

        public bool clearChromeDownloadHistory(FileErrorItem _item)
        {
            try
            {
				SQLiteUtils utils = new SQLiteUtils(_logger);

				// The statements run in order as separate calls. If the first throws, the second
				// is skipped and false is returned.
				utils.performSQLiteAction(_item.FileName, "delete from downloads;", "");
				utils.performSQLiteAction(_item.FileName, "delete from downloads_url_chains;", "");

				return true;
            }
            catch (Exception err)
            {
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearChromeDownloadHistory]  Exception=" + err.Message);
				return false;
            }
        }

        public bool clearChromeFileURLHistory(FileErrorItem _item)
        {
            bool _result = false;
            try
            {
                if (File.Exists(_item.FileName))
                {

					// ShredFile can return false and leave the file in place, for example on an
					// ignore-list match or an IO failure. The existence check below then keeps the
					// result false.
					_fileShredUtils.ShredFile(_item.FileName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, _item);

                    if (!File.Exists(_item.FileName))
                    {
						// The folder is pruned only after the file is confirmed gone.
						DeleteFolderIfEmpty(_item.FileName);
						_result = true;
                    }
                }

				return _result;

            }
			catch (IOException ioEx)
			{
				AddFileErrorItemDataToException(_item, ioEx);

				CrashReporter.Report(ioEx, ErrorLevel.Error);
				_logger.Trace("[clearChromeFileURLHistory]  Exception=" + ioEx.Message);

				// Unlike genericDeleteFile, IOExceptions here are also crash-reported. A lock is
				// still detected from the message text.
				if (ioEx.Message.Contains("another process"))
				{
					//Mark as locked
					_item.LockedOnClean = true;

				}
				return false;
			}
			catch (Exception err)
            {
				AddFileErrorItemDataToException(_item, err);

				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearChromeFileURLHistory]  Exception=" + err.Message);
				return false;
            }
        }

		/// <summary>
		/// Clears the opera file URL history.
		/// </summary>
		/// <param name="_item">The item.</param>
		/// <returns></returns>
		public bool clearOperaFileURLHistory(FileErrorItem _item)
		{
			bool _result = false;
			try
			{
				if (File.Exists(_item.FileName))
				{

					// This follows the same steps as clearChromeFileURLHistory: shred, confirm
					// removal, then prune the folder.
					_fileShredUtils.ShredFile(_item.FileName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, _item);

					if (!File.Exists(_item.FileName))
					{
						DeleteFolderIfEmpty(_item.FileName);
						_result = true;
					}
				}

				return _result;

			}
			catch (IOException ioEx)
			{
				AddFileErrorItemDataToException(_item, ioEx);

				CrashReporter.Report(ioEx, ErrorLevel.Error);
				_logger.Trace("[clearOperaFileURLHistory]  Exception=" + ioEx.Message);

				if (ioEx.Message.Contains("another process"))
				{
					//Mark as locked
					_item.LockedOnClean = true;

				}
				return false;
			}
			catch (Exception err)
			{
				AddFileErrorItemDataToException(_item, err);

				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearOperaFileURLHistory]  Exception=" + err.Message);
				return false;
			}
		}
		public bool clearChromeDBURLHistory(FileErrorItem _item)
        {
            try
            {
				SQLiteUtils utils = new SQLiteUtils(_logger);

				// Four separate statements run in order. A failure stops the remaining ones, and
				// deletions already made stay.
				utils.performSQLiteAction(_item.FileName, "delete from urls;", "");
				utils.performSQLiteAction(_item.FileName, "delete from visits;", "");
				utils.performSQLiteAction(_item.FileName, "delete from segments;", "");
				utils.performSQLiteAction(_item.FileName, "delete from keyword_search_terms;", "");

				return true;
            }
            catch (Exception err)
            {
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearChromeDBURLHistory]  Exception=" + err.Message);
				return false;
            }
        }
        /// <summary>
		/// Clears the Opera DB URL history.
		/// </summary>
		/// <param name="_item">The item.</param>
		/// <returns></returns>
		public bool clearOperaDBURLHistory(FileErrorItem _item)
        {
            try
            {
				SQLiteUtils utils = new SQLiteUtils(_logger);

				// Only urls and visits are cleared here, not segments or keyword_search_terms as
				// in the Chrome variant.
				utils.performSQLiteAction(_item.FileName, "delete from urls;", "");
				utils.performSQLiteAction(_item.FileName, "delete from visits;", "");

				return true;
            }
            catch (Exception err)
            {
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearOperaDBURLHistory]  Exception=" + err.Message);
				return false;
            }
        }

        public bool clearOperaDownloadHistory(FileErrorItem _item)
        {
            try
            {
				SQLiteUtils utils = new SQLiteUtils(_logger);

				// These are the same two statements as clearChromeDownloadHistory, run in the same
				// order.
				utils.performSQLiteAction(_item.FileName, "delete from downloads;", "");
				utils.performSQLiteAction(_item.FileName, "delete from downloads_url_chains;", "");

				return true;
            }
            catch (Exception err)
            {
				CrashReporter.Report(err, ErrorLevel.Error);
				_logger.Trace("[clearOperaDownloadHistory]  Exception=" + err.Message);
				return false;
            }
        }
        //Guaranteed helper function to add filerroritem details to a exception
        private void AddFileErrorItemDataToException(FileErrorItem fileErrorItem, Exception e)
		{
			// Exception.Data.Add throws if a key is already present, so this must run at most once
			// per exception. The PARAMS[combineFileAndFolder] and VARS[deletedFiles] keys added by
			// callers do not clash with these.
			e.Data.Add("PARAMS[FileName]", fileErrorItem.FileName);
			e.Data.Add("PARAMS[FolderName]", fileErrorItem.FolderName);
			e.Data.Add("PARAMS[FileCount]", fileErrorItem.FileCount);
			e.Data.Add("PARAMS[Description]", fileErrorItem.Description);
			e.Data.Add("PARAMS[Files]", fileErrorItem.Files);
			e.Data.Add("PARAMS[IncludeSubFolders]", fileErrorItem.IncludeSubFolders);

		}

		/// <summary>
		/// Deletes the folder if empty.
		/// </summary>
		/// <param name="path">Name of the file.</param>
		public void DeleteFolderIfEmpty(string path)
        {
			// Only the immediate parent of path is tried, not its ancestors. For example, after
			// C:\x\y\f.txt is shredded and no file remains beneath C:\x\y, that folder is deleted.
			// Directory.Delete is non-recursive here, so leftover empty subfolders make it throw,
			// and the catch handles that.
			try
			{
				//Check "path" parameter is a directory
				if (Directory.Exists(path))
				{
					//If path is a directory check if it is empty.
					if (!Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Any() )
					{
						//Folder has nothing in it, delete it.
						Directory.Delete(path);

					}
				}
				

				//Parameter "path" should be a file not a folder.
				//Remove the file from the path, and test the folder is not empty.

				if (Directory.Exists(new FileInfo(path).DirectoryName))
				{
					//Check if compiled folder is now empty.
					if (!Directory.EnumerateFiles(new FileInfo(path).DirectoryName, "*.*", SearchOption.AllDirectories).Any())
					{
						//Folder has nothing in it, delete it.
						Directory.Delete(new FileInfo(path).DirectoryName);
					}

				}




			}
			catch (Exception e)
            {
				// Any failure, including a non-empty folder, is only traced with the path attached
				// and never reaches the caller.
				e.Data.Add("DeleteFolderIfEmpty", "Error while deleting a directory");
				e.Data.Add("PARAMS[path]", path);
				_logger.Trace("[DeleteFolderIfEmpty] ", e);

			}
        }

    }
}
