/*
 * Known startup files, kept in the SQLite database installed next to the binaries
 * (FennoLin.OF.db): one OptimizerFiles row per file with its name, MD5 hash and status. Rates a
 * startup item by its hash, after asking the spyware definitions first when told to. Definition
 * updates add rows (as safe files) and delete them by hash; both writes make sure the tables exist
 * first, so an update also works on a machine whose database is missing. Hashes are compared in
 * their normalized form: 32 lowercase hex digits.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Models.DatabaseUpdate;
using Services.Reporsitories.Interfaces;

namespace Services.Reporsitories
{
    public class StartupOptimizerFilesRepository : RepositoryBase, Interfaces.IStartupOptimizerFilesRepository
    {
        private static readonly string CREATE_OPTIMIZER_FILES_TABLE = "CREATE TABLE IF NOT EXISTS [OptimizerFiles] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT, [FileName] TEXT, [FileHash] TEXT NOT NULL, [Status] INTEGER NOT NULL DEFAULT 0);";
        /// <summary>
        /// RepositoryBase reads and sets the version in the row with Id 1, so a new table gets
        /// that row with version 0.
        /// </summary>
        private static readonly string CREATE_VERSIONS_TABLE = "CREATE TABLE IF NOT EXISTS [Versions] ([Id] INTEGER PRIMARY KEY, [Version] INTEGER NOT NULL);";
        private static readonly string INSERT_FIRST_VERSION = "INSERT OR IGNORE INTO [Versions] ([Id], [Version]) VALUES (1, 0);";
        private static readonly string GET_OPTIMIZER_FILES_QUERY = "SELECT * FROM [OptimizerFiles] ORDER BY [Id]";
        private static readonly string GET_STATUS_BY_HASH_QUERY = "SELECT [Status] FROM [OptimizerFiles] WHERE lower([FileHash]) = @FileHash LIMIT 1";
        private static readonly string INSERT_OPTIMIZER_FILE = "INSERT INTO [OptimizerFiles] ([FileName], [FileHash], [Status]) VALUES (@FileName, @FileHash, @Status);";
        private static readonly string DELETE_OPTIMIZER_FILE = "DELETE FROM [OptimizerFiles] WHERE lower([FileHash]) = @FileHash";

        /// <summary>
        /// Asked by GetItemStatus when compareWithSpywareDatabase is set.
        /// </summary>
        private readonly IFileSpywareDefinitionRepository _fileSpywareDefinitionRepository;
        private readonly ILog _logger;

        public StartupOptimizerFilesRepository(IFileSpywareDefinitionRepository fileSpywareDefinitionRepository, ILog logger)
            : base(logger)
        {
            _fileSpywareDefinitionRepository = fileSpywareDefinitionRepository;
            _logger = logger;
        }

        public override string GetDatabaseFileName()
        {
            return "FennoLin.OF.db";
        }

        /// <summary>
        /// All known files in insertion order; null when the database is missing or cannot be
        /// read. A missing file is not opened, since opening would create it.
        /// </summary>
        public List<OptimizerFile> GetDbOptimizerFiles()
        {
            List<OptimizerFile> result = null;

            if (!File.Exists(DbPath))
            {
                return result;
            }

            ExecuteReaderQuery(GET_OPTIMIZER_FILES_QUERY, (reader) =>
            {
                if (reader == null)
                {
                    result = null;
                    return;
                }

                result = new List<OptimizerFile>();

                while (reader.Read())
                {
                    result.Add(new OptimizerFile()
                    {
                        Id = int.Parse(reader["Id"].ToString()),
                        FileName = reader["FileName"].ToString(),
                        FileHash = reader["FileHash"].ToString(),
                        Status = ParseStatus(reader["Status"])
                    });
                }
            });

            return result;
        }

        /// <summary>
        /// Unwanted when the spyware definitions know the item's hash or file (only with
        /// compareWithSpywareDatabase and an installed definitions database); otherwise the status
        /// stored for the item's hash; otherwise Unknown, as for an item without a valid hash or
        /// when the database is missing.
        /// </summary>
        public StartupItemStatus GetItemStatus(StartupItem item, bool compareWithSpywareDatabase)
        {
            if (item == null)
            {
                return StartupItemStatus.Unknown;
            }

            string hash = FileSpywareDefinitionRepository.NormalizeHash(item.MD5Hash);

            if (compareWithSpywareDatabase && IsKnownSpyware(item, hash))
            {
                return StartupItemStatus.Unwanted;
            }

            if (hash == null || !File.Exists(DbPath))
            {
                return StartupItemStatus.Unknown;
            }

            StartupItemStatus? status = null;

            ExecuteReaderQuery(GET_STATUS_BY_HASH_QUERY, (reader) =>
            {
                if (reader == null)
                {
                    status = null;
                    return;
                }

                if (reader.Read())
                {
                    status = ParseStatus(reader["Status"]);
                }
            }, new Dictionary<string, object>() { { "@FileHash", hash } });

            return status ?? StartupItemStatus.Unknown;
        }

        /// <summary>
        /// Adds the update's files as safe files, replacing any row with the same hash, all in one
        /// transaction. Returns the number of files added; an item without a valid MD5 is skipped
        /// and not counted, and a failed transaction adds nothing.
        /// </summary>
        public int InsertOptimizerItems(List<DatabaseUpdateItem> databaseUpdateItems)
        {
            int affectedRows = 0;

            bool succeeded = ExecuteTransactionQuery(cmd =>
            {
                EnsureTables(cmd);

                foreach (var databaseUpdateItem in databaseUpdateItems ?? new List<DatabaseUpdateItem>())
                {
                    string hash = FileSpywareDefinitionRepository.NormalizeHash(databaseUpdateItem.Hash);
                    if (hash == null)
                    {
                        continue;
                    }

                    cmd.Parameters.Clear();
                    cmd.CommandText = DELETE_OPTIMIZER_FILE;
                    cmd.Parameters.AddWithValue("@FileHash", hash);
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                    cmd.CommandText = INSERT_OPTIMIZER_FILE;
                    cmd.Parameters.AddWithValue("@FileName", databaseUpdateItem.Name ?? "");
                    cmd.Parameters.AddWithValue("@FileHash", hash);
                    cmd.Parameters.AddWithValue("@Status", (int)StartupItemStatus.Safe);
                    affectedRows += cmd.ExecuteNonQuery();
                }
            });

            return succeeded ? affectedRows : 0;
        }

        /// <summary>
        /// Removes the file with the given hash. Returns the number of rows deleted (0 when none
        /// matched), or -1 when the database could not be written.
        /// </summary>
        public int DeleteOptimizerItem(string hash)
        {
            int affectedRows = 0;
            string normalized = FileSpywareDefinitionRepository.NormalizeHash(hash) ?? (hash ?? "").Trim().ToLowerInvariant();

            bool succeeded = ExecuteTransactionQuery(cmd =>
            {
                EnsureTables(cmd);

                cmd.Parameters.Clear();
                cmd.CommandText = DELETE_OPTIMIZER_FILE;
                cmd.Parameters.AddWithValue("@FileHash", normalized);
                affectedRows = cmd.ExecuteNonQuery();
            });

            return succeeded ? affectedRows : -1;
        }

        /// <summary>
        /// The definitions database is asked by hash first and then by file, which also matches
        /// SHA-256 definitions. Any failure counts as not known.
        /// </summary>
        private bool IsKnownSpyware(StartupItem item, string hash)
        {
            try
            {
                if (_fileSpywareDefinitionRepository == null || !_fileSpywareDefinitionRepository.IsRepositoryAvailable)
                {
                    return false;
                }

                if (hash != null && _fileSpywareDefinitionRepository.GetByFileContentHash(hash) != null)
                {
                    return true;
                }

                return !string.IsNullOrEmpty(item.File) && File.Exists(item.File)
                    && _fileSpywareDefinitionRepository.LookupFile(item.File) != null;
            }
            catch (Exception ex)
            {
                _logger?.Error("[StartupOptimizerFilesRepository] spyware lookup failed for " + item.File, ex);
                return false;
            }
        }

        private static void EnsureTables(SQLiteCommand cmd)
        {
            cmd.Parameters.Clear();
            foreach (string sql in new[] { CREATE_OPTIMIZER_FILES_TABLE, CREATE_VERSIONS_TABLE, INSERT_FIRST_VERSION })
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Statuses are stored as their integer value; anything else reads as Unknown.
        /// </summary>
        private static StartupItemStatus ParseStatus(object value)
        {
            int status;
            if (value != null && int.TryParse(value.ToString(), out status) && Enum.IsDefined(typeof(StartupItemStatus), status))
            {
                return (StartupItemStatus)status;
            }
            return StartupItemStatus.Unknown;
        }
    }
}
