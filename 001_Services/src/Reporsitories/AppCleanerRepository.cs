/*
 * Reads the AppCleaner table from its SQLite database and turns each row into an AppInfo,
 * deserializing ScanData from the row's JSON data column. GetApps runs the query through
 * RepositoryBase, which calls the handler with null when the query fails. In that case GetApps
 * returns null instead of an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json;
using Services.Models.AppCleaner;

namespace Services.Reporsitories
{
    public class AppCleanerRepository : RepositoryBase, Interfaces.IAppCleanerRepository
    {
        private static readonly string GET_APPS_QUERY =
            "SELECT * FROM [AppCleaner] ORDER BY [app_name]";

        public AppCleanerRepository(Services.Interfaces.ILog logger)
            : base(logger) { }

        public List<AppInfo> GetApps()
        {
            
            List<AppInfo> result = null;

            ExecuteReaderQuery(GET_APPS_QUERY, (reader) =>
            {

                if (reader == null)
                {
                    return;
                }

                result = new List<AppInfo>();


                while (reader.Read())
                {
                    // A row whose data column fails to deserialize is skipped instead of failing
                    // the whole read.
                    var data = ParseScanData(reader["data"].ToString());

                    if (data != null)
                    {
                        result.Add(new AppInfo()
                        {
                            Id = int.Parse(reader["id"].ToString()),
                            AppName = reader["app_name"].ToString(),
                            RegsitrySettingsKey = reader["reg_key"].ToString(),
                            ScanData = data
                        });
                    }
                }
            });
            return result;
        }

        public override string GetDatabaseFileName()
        {
            // RepositoryBase.GetDbPath resolves this name to a file beside the executing assembly.
            return "FennoLin.APP.db";
        }

        private ScanData ParseScanData(string jsonScanData)
        {
            try
            {
                return JsonConvert.DeserializeObject<ScanData>(jsonScanData);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
