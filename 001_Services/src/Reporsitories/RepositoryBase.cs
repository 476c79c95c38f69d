/*
 * Shared base for the SQLite repositories. It resolves the database path once in the constructor
 * and offers helpers that each open a fresh connection for one reader query, one non-query or one
 * transaction. Every helper catches and logs its own exceptions. Failure reaches callers as a null
 * reader, a -1 count or a false result instead of an exception. Subclasses name their file through
 * GetDatabaseFileName and may override GetDbPath to place it elsewhere, and GetVersion and
 * UpdateVersion use a Versions table in the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;

namespace Services.Reporsitories
{
    public abstract class RepositoryBase : Interfaces.IRepositoryBase
    {
        private static readonly string MALFORMED_EXCEPTION_MESSAGE = "database disk image is malformed";
        private static readonly string VERSIONS_EXCEPTION_MESSAGE = "no such table: Versions";

        private static readonly string UPDATE_DATABASE_VERSION = "UPDATE [Versions] SET [Version] = {0} WHERE Id = 1";
        private static readonly string GET_DATABASE_VERSION = "SELECT Version from [Versions] ORDER BY Id DESC LIMIT 1";

        private Services.Interfaces.ILog _logger = null;

        public abstract string GetDatabaseFileName();

        public RepositoryBase(Services.Interfaces.ILog logger)
        {
            // GetDbPath is virtual and runs before the subclass constructor body and before
            // _logger is set, so overrides cannot rely on either.
            DbPath = GetDbPath();
            _logger = logger;
        }

        protected string DatabaseFileName { get; private set; }

        protected string DbPath { get; set; }

        /// <summary>
        /// resultHandler must accept null. It is called with null after any exception, including
        /// one thrown by the handler itself, so a handler can run twice in one call.
        /// </summary>
        protected void ExecuteReaderQuery(string sqlQuery, Action<SQLiteDataReader> resultHandler, Dictionary<string, object> parameters = null)
        {
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("Data Source=" + DbPath + "; Version=3;"))
                {
                    // Waits up to 2000 ms for another connection's lock before the command fails.
                    con.BusyTimeout = 2000;
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlQuery, con))
                    {
                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, object> entry in parameters)
                            {
                                cmd.Parameters.AddWithValue(entry.Key, entry.Value);
                            }
                        }

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            resultHandler(reader);
                        }
                    }
                    
                }
            }
            catch(Exception ex)
            {                
                resultHandler(null);
                HandleSQLException(ex);
            }
        }

        protected int ExecuteNonQueryQuery(string sqlQuery, Dictionary<string, object> parameters = null)
        {
            // -1 is returned when the connection or statement fails.
            int affectedRecords = -1;
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("Data Source=" + DbPath + "; Version=3;"))
                {
                    con.BusyTimeout = 2000;
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlQuery, con))
                    {
                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, object> entry in parameters)
                            {
                                cmd.Parameters.AddWithValue(entry.Key, entry.Value);
                            }
                        }

                        affectedRecords = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleSQLException(ex);
            }
            return affectedRecords;
        }

        /// <summary>
        /// commandHandler gets a command created from the open connection and sets its own
        /// CommandText and parameters. The transaction is committed only if the handler returns
        /// normally; otherwise it is rolled back on disposal.
        /// </summary>
        protected bool ExecuteTransactionQuery(Action<SQLiteCommand> commandHandler)
        {
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("Data Source=" + DbPath + "; Version=3;"))
                {
                    con.BusyTimeout = 2000;
                    con.Open();

                    using (SQLiteTransaction transaction = con.BeginTransaction())
                    {
                        using (SQLiteCommand cmd = con.CreateCommand())
                        {
                            commandHandler(cmd);
                        }

                        transaction.Commit();
                    }
                }                
            }
            catch (Exception ex)
            {
                HandleSQLException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// %LOCALAPPDATA%\DraleRel, where the databases that belong to one user (such as the clean
        /// history) are kept; made when missing.
        /// </summary>
        protected static string LocalDataFolder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            return folder;
        }

        protected virtual string GetDbPath()
        {
            // By default the database sits in the folder of the executing assembly.
            var path = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                GetDatabaseFileName());

            return path;
        }

        private void HandleSQLException(Exception ex)
        {
            if (ex is SQLiteException)
            {
                bool isMalformed = ex.Message.Contains(MALFORMED_EXCEPTION_MESSAGE);
            }
            // Every caught exception, SQLite or not, goes to the logger's Trace when a logger was
            // given.
            _logger?.Trace("[HandleSQLException]", ex);
        }
        
        public int GetVersion()
        {
            // -1 means no version: the query failed, for example because the Versions table is
            // missing, or it returned no row.
            int result = -1;

            // The row with the highest Id gives the version.
            ExecuteReaderQuery(GET_DATABASE_VERSION, (reader) =>
            {
                if (reader == null)
                {
                    return;
                }

                if(reader.Read()) {
                    result = int.Parse(reader["Version"].ToString());
                }
            });

            return result;
        }

        public bool UpdateVersion(int newVersion)
        {
            // The version number is formatted into the SQL text. The result is true only when
            // exactly one row, the one with Id 1, was updated, so a missing row or a failure (-1)
            // gives false.
            return ExecuteNonQueryQuery(string.Format(UPDATE_DATABASE_VERSION, newVersion)) == 1;
        }
    }
}
