/*
 * Gives access to the spyware definition database, a SQLite file beside the executing assembly
 * that maps file content hashes to spyware names. Names live in ASFileNames and hashes in
 * ASFileDefs, linked by NameId. An update must therefore insert names through InsertNames before
 * InsertHashes can resolve each hash's NameId. GetByFileContentHash is the lookup the scanner
 * uses. IsRepositoryAvailable and IsDatabaseStable let callers check the file and its version row
 * before use.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Services.Models.Antispyware;
using Services.Models.DatabaseUpdate;

namespace Services.Reporsitories
{
    public class FileSpywareDefinitionRepository : RepositoryBase, Interfaces.IFileSpywareDefinitionRepository
    {
        #region ::Constants::
        private static readonly string INSERT_AS_FILE_NAME =
            "INSERT OR REPLACE INTO [ASFileNames] ([Name]) VALUES (@Name);";

        /// <summary>
        /// The subquery finds the NameId by name. If InsertNames has not stored that name, NameId
        /// is written as NULL.
        /// </summary>
        private static readonly string INSERT_AS_FILE_DEF =
            "INSERT OR REPLACE INTO [ASFileDefs] ([Hash], [NameId]) VALUES (@Hash, (SELECT NameId FROM [ASFileNames] WHERE [Name] = @Name));";

        private static readonly string DELETE_AS_FILE_DEF =
            "DELETE FROM [ASFileDefs] WHERE EXISTS (SELECT * FROM [ASFileDefs] WHERE Hash = @Hash) AND Hash = @Hash";

        /// <summary>
        /// LEFT OUTER JOIN keeps a hash whose NameId has no matching name. Name is then NULL and
        /// reads as an empty string.
        /// </summary>
        private static readonly string GET_FILE_CONTENT_HASH_QUERY =
            "SELECT ASFileDefs.Hash, ASFileNames.Name FROM ASFileDefs LEFT OUTER JOIN ASFileNames ON ASFileDefs.NameId = ASFileNames.NameId WHERE ASFileDefs.Hash=@Hash LIMIT 1";
        #endregion

        public FileSpywareDefinitionRepository(Services.Interfaces.ILog logger) : base(logger) { }

        public bool IsRepositoryAvailable
        {
            get
            {
                // Recomputes the path on each call and checks only that the file exists, not that
                // it holds definitions.
                return File.Exists(GetDbPath());
            }
        }

        public FileSpywareDefinition GetByFileContentHash(string hash)
        {
            FileSpywareDefinition entity = null;
            // entity stays null when the hash has no row or the query fails, since the handler
            // then gets null.
            ExecuteReaderQuery(GET_FILE_CONTENT_HASH_QUERY, (reader) =>
            {
                if (reader == null)
                {
                    return;
                }

                if (reader.Read()) {
                    entity = new FileSpywareDefinition(reader["Name"].ToString());
                }
            }, new Dictionary<string, object> { { "@Hash", hash } });

            return entity;
        }

        public int InsertNames(List<DatabaseUpdateItem> databaseUpdateItems)
        {
            int result = 0;

            ExecuteTransactionQuery(cmd => {
                cmd.CommandText = INSERT_AS_FILE_NAME;
                // Added once with a placeholder value and reassigned for each item inside the
                // single transaction.
                cmd.Parameters.AddWithValue("@Name", "Name");

                foreach (var item in databaseUpdateItems)
                {
                    cmd.Parameters["@Name"].Value = item.Name;                    
                    result += cmd.ExecuteNonQuery();
                }
            });

            return result;
        }

        public int InsertHashes(List<DatabaseUpdateItem> databaseUpdateItems)
        {
            int result = 0;

            ExecuteTransactionQuery(cmd => {
                cmd.CommandText = INSERT_AS_FILE_DEF;
                cmd.Parameters.AddWithValue("@Hash", "Hash");
                cmd.Parameters.AddWithValue("@Name", "Name");

                foreach (var item in databaseUpdateItems)
                {
                    cmd.Parameters["@Hash"].Value = item.Hash;
                    cmd.Parameters["@Name"].Value = item.Name;
                    
                    result += cmd.ExecuteNonQuery();
                }
            });

            return result;
        }

        public int DeleteASFileDefs(string hash)
        {
            // Returns the number of deleted rows: 0 for an unknown hash, or -1 when the statement
            // fails.
            return ExecuteNonQueryQuery(DELETE_AS_FILE_DEF, new Dictionary<string, object> { { "@Hash", hash } });
        }

        public bool IsDatabaseStable()
        {
            if (!File.Exists(DbPath))
            {
                return false;
            }

            // GetVersion returns -1 when the Versions table is missing, empty or unreadable.
            var versionAvailable = GetVersion() != -1;
            return versionAvailable;
        }

        public override string GetDatabaseFileName()
        {
            return "FennoLin.SD.db";
        }
    }

    internal class FileSpywareDefinitionEntity
    {
        public string FileContentHash { get; set; }

        public string Name { get; set; }
    }
}
