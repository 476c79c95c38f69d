/*
 * Stores a history of cleaned items in a per-user SQLite database, creating and migrating the
 * CleanHistory table when the path is first resolved. GetDbPath runs from the RepositoryBase
 * constructor: it makes sure the file and table exist and adds the Category and RootCategory
 * columns to older tables. UseV2 records whether both columns are usable, and it decides which
 * insert statement and which read columns are used afterwards. Inserts run in one transaction with
 * reused parameters, and reads parse the stored timestamp text back. ClearOldData deletes entries
 * older than 30 days in batches of up to 999 ids.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Services.Reporsitories
{
    public class CleanHistroyRepository : RepositoryBase, Interfaces.ICleanHistroyRepository
    {
        private string INSERT_CLEAN_ITEM = "INSERT OR REPLACE INTO [CleanHistory] ([Name], [Type], [Timestamp], [ScanId]) VALUES (@Name, @Type,@Timestamp, @ScanId );";
        private string INSERT_CLEAN_ITEM_v2 = "INSERT OR REPLACE INTO [CleanHistory] ([Name], [Type], [Timestamp], [ScanId], [Category], [RootCategory]) VALUES (@Name, @Type,@Timestamp, @ScanId, @Category, @RootCategory);";
        private string SELECT_CLEANHISTORY = "SELECT * FROM [CleanHistory]";
        private string DELETE_CLEANHISTORY = "DELETE FROM [CleanHistory] WHERE [ID] IN ({0})";

        /// <summary>
        /// New databases get both category columns at once; older ones gain them through
        /// ADD_CATEGORY_COLUMNS in GetDbPath.
        /// </summary>
        private string CREATE_CLEANHISTORY_TABLE = "CREATE TABLE IF NOT EXISTS [CleanHistory] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT NOT NULL, [Type] INTEGER NOT NULL, [Timestamp] TEXT NOT NULL, [ScanId] TEXT NOT NULL, [Category] TEXT NOT NULL, [RootCategory] TEXT NOT NULL);";
        private string ADD_CATEGORY_COLUMNS = "ALTER TABLE [CleanHistory] ADD COLUMN [{0}] TEXT";
        private string TABLE_INFO = "PRAGMA table_info([CleanHistory])";

        /// <summary>
        /// Starts true and can only turn false, which happens when adding a missing column fails.
        /// When false, inserts use the shorter statement and reads skip the category columns.
        /// </summary>
        private bool UseV2 = true;

        public CleanHistroyRepository(Services.Interfaces.ILog logger) : base(logger)
        {
        }

        public override string GetDatabaseFileName()
        {
            return "FennoLin.CH.db";
        }

        /// <summary>
        /// Called from the RepositoryBase constructor, before this class's constructor body runs.
        /// The SQL string fields and UseV2 are already set because C# runs field initializers
        /// before the base constructor.
        /// </summary>
        protected override string GetDbPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var path = Path.Combine(
                dir,
                GetDatabaseFileName());

            if (!File.Exists(path))
            {
                SQLiteConnection.CreateFile(path);
            }

            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + path + "; Version=3;"))
            {
                // Waits up to 2000 ms for a lock held by another connection before failing.
                con.BusyTimeout = 2000;
                con.Open();
                // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, missing columns
                // included, which is why the column check follows.
                using (SQLiteCommand cmd = new SQLiteCommand(CREATE_CLEANHISTORY_TABLE, con))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            List<string> columnNames = GetColumnNames(path);

            // An empty list means the column query failed, so no migration is tried and UseV2
            // stays true.
            if (columnNames.Count > 0)
            {
                // Names are compared in lower case because GetColumnNames lowercases them.
                if (!columnNames.Contains("category"))
                {
                    UseV2 &= AddColumn(path, "Category");
                }
                if (!columnNames.Contains("rootcategory"))
                {
                    UseV2 &= AddColumn(path, "RootCategory");
                }
            }
            
            return path;
        }

        public int ClearOldData()
        {
            // GetCleanHistory reads every row, and entries older than 30 days before the current
            // local time are picked from that.
            IEnumerable<int> idsToRemove = GetCleanHistory()
                .Where(s => s.TimeStamp < DateTime.Now.AddDays(-30))
                .Select(s => s.ID);

            List<int> ids = idsToRemove.ToList();

            int result = 0;

            // we must split to separate statements because the need to be under 999 for mono / sqlite
            if (ids.Count > 0)
            {
                // For 2500 ids, numBatches = 2 and lastBatch = 502. That gives group 0 (ids
                // 0–998), group 1 (ids 999–1997) and group 2 (the last 502).
                int numBatches = ids.Count / 999;
                int lastBatch = ids.Count % 999;

                Dictionary<int, List<int>> idGroups = new Dictionary<int, List<int>>();

                for (int i = 0; i < numBatches; i++)
                {
                    idGroups.Add(i, ids.Skip(i * 999).Take(999).ToList());
                }
                // add the last batch
                if (idGroups.Count > 0)
                {
                    idGroups.Add(idGroups.Keys.Max() + 1, ids.Skip(numBatches * 999).Take(lastBatch).ToList());
                }
                else
                {
                    // With fewer than 999 ids, numBatches is 0 and no full group was made, so all
                    // ids go into group 0.
                    idGroups.Add(0, ids); 
                }

                for (int i = 0; i < idGroups.Count; i++)
                {
                    // Each batch gets its own connection, transaction and command. The lambda runs
                    // before ExecuteTransactionQuery returns, so it reads the current i. A failed
                    // batch adds nothing to result, and later batches still run.
                    ExecuteTransactionQuery(cmd => {

                        // set params inside loop otherwise, they won't be cleared
                        var parmNames = idGroups[i].Select((s, j) => "@id" + j.ToString()).ToArray();
                        var idString = string.Join(",", parmNames);
                        for (int j = 0; j < parmNames.Length; j++)
                        {
                            cmd.Parameters.AddWithValue(parmNames[j], idGroups[i][j]);
                        }

                        cmd.CommandText = string.Format(DELETE_CLEANHISTORY, idString);

                        result += cmd.ExecuteNonQuery();
                    });
                }
            }

            return result;

        }

        public int InsertCleanItems(List<ScanCleanHistoryItem> cleanItems)
        {
            int result = 0;

            // All items go into one transaction, so a failure partway through commits none of
            // them.
            ExecuteTransactionQuery(cmd => {
                cmd.CommandText = UseV2 ? INSERT_CLEAN_ITEM_v2 : INSERT_CLEAN_ITEM;
                // Parameters are added once with placeholder values and then overwritten for each
                // item, so one command serves the whole list.
                cmd.Parameters.AddWithValue("@Name", "Name");
                cmd.Parameters.AddWithValue("@Type", "Type");
                cmd.Parameters.AddWithValue("@Timestamp", "Timestamp");
                cmd.Parameters.AddWithValue("@ScanId", "ScanId");
                if (UseV2)
                {
                    cmd.Parameters.AddWithValue("@Category", "Category");
                    cmd.Parameters.AddWithValue("@RootCategory", "RootCategory");
                }

                foreach (var item in cleanItems)
                {
                    cmd.Parameters["@Name"].Value = item.Name;
                    cmd.Parameters["@Type"].Value = (int)item.Type;
                    // Uses the 24-hour "HH" with the invariant culture, and must stay the same as the
                    // ParseExact format in GetCleanHistory.
                    cmd.Parameters["@Timestamp"].Value = item.TimeStamp.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    // The item's own ScanId wins, then the repository's ScanId property, then the
                    // literal UNKNOWN, because the column is NOT NULL.
                    string scanId = "UNKNOWN";
                    if (!string.IsNullOrEmpty(item.ScanId))
                    {
                        scanId = item.ScanId;
                    }
                    else if (!string.IsNullOrEmpty(ScanId))
                    {
                        scanId = ScanId;
                    }
                    cmd.Parameters["@ScanId"].Value = scanId;
                    if (UseV2)
                    {
                        // Null categories are stored as empty strings because a newly created
                        // table declares both columns NOT NULL.
                        cmd.Parameters["@Category"].Value = item.Category ?? string.Empty;
                        cmd.Parameters["@RootCategory"].Value = item.RootCategory ?? string.Empty;
                    }

                    // result sums the rows each statement reports as affected.
                    result += cmd.ExecuteNonQuery();
                }
            });
            
            return result;
        }

        public List<ScanCleanHistoryItem> GetCleanHistory()
        {
            // Stays null when the query fails, so callers then get null rather than an empty list.
            List<ScanCleanHistoryItem> result = null;

            ExecuteReaderQuery(SELECT_CLEANHISTORY, (reader) =>
            {
                if (reader == null)
                {
                    return;
                }

                result = new List<ScanCleanHistoryItem>();
                while (reader.Read()) {
                    // A TimeStamp text that does not match the insert format throws.
                    // ExecuteReaderQuery catches and logs the exception, and the rows read before
                    // it are returned.
                    var item = new ScanCleanHistoryItem()
                    {
                        ID = int.Parse(reader["ID"].ToString()),
                        Name = reader["Name"].ToString(),
                        ScanId = reader["ScanId"].ToString(),
                        Type = (ScanCleanHistoryItemType)int.Parse(reader["Type"].ToString()),
                        TimeStamp = DateTime.ParseExact(reader["TimeStamp"].ToString(), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                    };
                    // Category columns are read only when UseV2 is true; otherwise they stay null
                    // on the item.
                    if (UseV2)
                    {
                        item.Category = reader["Category"].ToString();
                        item.RootCategory = reader["RootCategory"].ToString();
                    }
                    result.Add(item);
                }
            });

            return result;
        }

        public int InsertCleanItem(ScanCleanHistoryItem cleanItem)
        {
            List<ScanCleanHistoryItem> list = new List<ScanCleanHistoryItem>() { cleanItem };
            return InsertCleanItems(list);
        }

        /// <summary>
        /// Fallback ScanId for items that carry none, used by InsertCleanItems.
        /// </summary>
        public string ScanId { get; set; }

        /// <summary>
        /// Returns false on any error, and GetDbPath folds that result into UseV2.
        /// </summary>
        private bool AddColumn(string path, string columnName)
        {
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("Data Source=" + path + "; Version=3;"))
                {

                    con.BusyTimeout = 2000;
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(string.Format(ADD_CATEGORY_COLUMNS, columnName), con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        private List<string> GetColumnNames(string path)
        {
            List<string> columnNames = new List<string>();
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("Data Source=" + path + "; Version=3;"))
                {
                    con.BusyTimeout = 2000;
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(TABLE_INFO, con))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                columnNames.Add(reader["name"].ToString().ToLower());
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return columnNames;
        }
    }

    /// <summary>
    /// One row of CleanHistory. ID is the autoincrement key that ClearOldData deletes by, and
    /// Category and RootCategory stay null when the category columns are not in use.
    /// </summary>
    public class ScanCleanHistoryItem
    {
        public int ID { get; set; }
        public string ScanId { get; set; }
        public string Name { get; set; }
        public ScanCleanHistoryItemType Type { get; set; }
        public DateTime TimeStamp { get; set; }

        public string Category { get; set; }
        public string RootCategory { get; set; }
    }
}
