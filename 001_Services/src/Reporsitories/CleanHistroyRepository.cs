/*
 * Records cleaned items in a SQLite table, reads them back, and deletes those older than 30 days.
 * GetDbPath prepares the database file and adds the Category and RootCategory columns when the
 * table lacks them. The UseV2 flag that this leaves behind decides whether inserts and reads touch
 * those two columns. Writes go through the inherited ExecuteTransactionQuery and reads through
 * ExecuteReaderQuery. Timestamps are stored as text in one fixed pattern that the insert writes
 * and the read parses, so the two must stay in step.
 */
using System;
using Services.Interfaces;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using Services.Startup;
using Services.Utils;


namespace Services.Reporsitories
{
    public class CleanHistroyRepository : RepositoryBase, Interfaces.ICleanHistroyRepository
    {
        private string INSERT_CLEAN_ITEM = "INSERT OR REPLACE INTO [CleanHistory] ([Name], [Type], [Timestamp], [ScanId]) VALUES (@Name, @Type,@Timestamp, @ScanId );";
        private string INSERT_CLEAN_ITEM_v2 = "INSERT OR REPLACE INTO [CleanHistory] ([Name], [Type], [Timestamp], [ScanId], [Category], [RootCategory]) VALUES (@Name, @Type,@Timestamp, @ScanId, @Category, @RootCategory);";
        private string SELECT_CLEANHISTORY = "SELECT * FROM [CleanHistory]";
        private string DELETE_CLEANHISTORY = "DELETE FROM [CleanHistory] WHERE [ID] IN ({0})";
        /// <summary>
        /// A table created by this statement already has both category columns; a table lacking
        /// them is extended by GetDbPath.
        /// </summary>
        private string CREATE_CLEANHISTORY_TABLE = "CREATE TABLE IF NOT EXISTS [CleanHistory] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT NOT NULL, [Type] INTEGER NOT NULL, [Timestamp] TEXT NOT NULL, [ScanId] TEXT NOT NULL, [Category] TEXT NOT NULL, [RootCategory] TEXT NOT NULL);";
        /// <summary>
        /// {0} takes the column name to add, as TEXT with no NOT NULL constraint.
        /// </summary>
        private string ADD_CATEGORY_COLUMNS = "ALTER TABLE [CleanHistory] ADD COLUMN [{0}] TEXT";
		string TABLE_INFO = "PRAGMA table_info([CleanHistory])";
        /// <summary>
        /// Starts true and is only ever cleared, by a failed ALTER in GetDbPath; while false,
        /// inserts use the four-column statement and reads leave the category fields null.
        /// </summary>
        private bool UseV2 = true;

#region ICleanHistroyRepository

        /// <summary>
        /// Fallback scan id used by InsertCleanItems for items that carry none of their own.
        /// </summary>
        public string ScanId
        {
            get;
            set;
        }

		public CleanHistroyRepository(ILog logger) : base(logger) { }

        public override string GetDatabaseFileName()
        {
            return "FennoLin.CH.db";
        }

        protected override string GetDbPath()
        {
            var dbPath = Path.Combine(LocalDataFolder(), GetDatabaseFileName());
            SqliteRecovery.Prepare(dbPath, new[] { CREATE_CLEANHISTORY_TABLE });
            List<string> columnNames = GetColumnNames(dbPath);
            if (columnNames.Count > 0)
            {
                if (!columnNames.Contains("category"))
                    UseV2 &= AddColumn(dbPath, "Category");
                if (!columnNames.Contains("rootcategory"))
                    UseV2 &= AddColumn(dbPath, "RootCategory");
            }
            return dbPath;
        }

		public int ClearOldData()
		{
			// The cutoff is local now minus 30 days, compared with the parsed stored timestamps;
			// the whole table is read to find the old IDs.
			var oldRecordIDs = GetCleanHistory().Where(s => s.TimeStamp < DateTime.Now.AddDays(-30)).Select(s => s.ID).ToList();
			var eracedRecords = 0;
			if (oldRecordIDs.Count > 0)
			{
				// Each DELETE binds one parameter per ID, and 999 is the default cap on bound
				// parameters per statement in older SQLite builds, so IDs are sent in batches of
				// at most that many.
				var maxParameters = 999;
				// For 2500 IDs, groupsCount is 2 and remainder is 502, giving batches 0 and 1 of
				// 999 each, then batch 2 with the last 502; for 500 IDs groupsCount is 0 and the
				// else branch puts all 500 in batch 0.
				var groupsCount = oldRecordIDs.Count / maxParameters;
				var remainder = oldRecordIDs.Count % maxParameters;

				var idGroups = new Dictionary<int, List<int>>();
				for (int i = 0; i < groupsCount; i++)
				{
					idGroups.Add(i, oldRecordIDs.Skip(i * maxParameters).Take(maxParameters).ToList());
				}

				if (idGroups.Count > 0)
				{
					idGroups.Add(idGroups.Keys.Max() + 1, oldRecordIDs.Skip(groupsCount * maxParameters).Take(remainder).ToList());
				}
				else
				{
					idGroups.Add(0, oldRecordIDs);
				}

				for(int i = 0; i < idGroups.Count; i++)
				{
					// Each batch gets its own ExecuteTransactionQuery call and command, so
					// parameter names restart at @id0 for every batch.
					ExecuteTransactionQuery(cmd =>
					{
						var idNames = idGroups[i].Select((s,j) => "@id" + j.ToString()).ToArray();
						var inClause = string.Join(",", idNames);
						for (int j = 0; j < idNames.Length; j++)
						{
							cmd.Parameters.AddWithValue(idNames[j], idGroups[i][j]);
						}
						cmd.CommandText = string.Format(DELETE_CLEANHISTORY, inClause);
						// Adds up the rows each DELETE reports as removed; the method returns this
						// total.
						eracedRecords += cmd.ExecuteNonQuery();
					});
				}                
			}
			return eracedRecords;
		}

		public int InsertCleanItems(List<ScanCleanHistoryItem> cleanItems)
        {
            var count = 0;
            // All items go through a single ExecuteTransactionQuery call, with one command reused
            // for every row.
            ExecuteTransactionQuery(cmd =>
            {
                // No ID is bound, so each row gets a fresh ID from AUTOINCREMENT.
                cmd.CommandText = UseV2 ? INSERT_CLEAN_ITEM_v2 : INSERT_CLEAN_ITEM;
                // Parameters are created once with placeholder values, and only their values are
                // swapped per item, so the command text and parameter set stay fixed across the
                // loop.
                cmd.Parameters.AddWithValue("@Name", "Name");
                cmd.Parameters.AddWithValue("@Type", "Type");
                cmd.Parameters.AddWithValue("@Timestamp", "Timestamp");
                cmd.Parameters.AddWithValue("@ScanId", "ScanId");
                if (UseV2)
                {
                    cmd.Parameters.AddWithValue("@Category", "Category");
                    cmd.Parameters.AddWithValue("@RootCategory", "RootCategory");
                }

                foreach (ScanCleanHistoryItem item in cleanItems)
                {
                    cmd.Parameters["@Name"].Value = item.Name;
                    cmd.Parameters["@Type"].Value = (int)item.Type;
                    // Uses the same dd-MM-yyyy HH:mm:ss pattern (24-hour) that GetCleanHistory parses with
                    // ParseExact; changing one requires changing the other.
                    cmd.Parameters["@Timestamp"].Value = item.TimeStamp.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    // Falls back from the item's own ScanId to the repository's ScanId property
                    // and then to the literal UNKNOWN, so the NOT NULL column always gets text.
                    var scanId = "UNKNOWN";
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
                        cmd.Parameters["@Category"].Value = item.Category ?? string.Empty;
                        cmd.Parameters["@RootCategory"].Value = item.RootCategory ?? string.Empty;
                    }

                    count += cmd.ExecuteNonQuery();
                }
            });
            return count;
        }

		public List<ScanCleanHistoryItem> GetCleanHistory()
		{
			// Stays null if ExecuteReaderQuery hands over a null reader; a reader with no rows
			// yields an empty list instead.
			List<ScanCleanHistoryItem> items = null;

			ExecuteReaderQuery(SELECT_CLEANHISTORY, reader =>
			{
				if (reader == null)
					return;

				items = new List<ScanCleanHistoryItem>();
				while (reader.Read())
				{
					var item = new ScanCleanHistoryItem()
					{
						ID = Int32.Parse(reader["ID"].ToString()),
						Name = reader["Name"].ToString(),
						ScanId = reader["ScanId"].ToString(),
						Type = (ScanCleanHistoryItemType)Int32.Parse(reader["Type"].ToString()),
						TimeStamp = DateTime.ParseExact(reader["TimeStamp"].ToString(), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)
					};

                    // Category fields are read only while UseV2 holds, that is, once the columns
                    // are known to exist.
                    if (UseV2)
                    {
                        item.Category = reader["Category"].ToString();
                        item.RootCategory = reader["RootCategory"].ToString();
                    }

					items.Add(item);
				}
			});
			return items;
		}

		public int InsertCleanItem(ScanCleanHistoryItem cleanItem)
		{
			return InsertCleanItems(new List<ScanCleanHistoryItem>() { cleanItem });
		}
#endregion

		/// <summary>
		/// Opens its own connection with a 2000 ms busy timeout, runs one ALTER TABLE ADD COLUMN
		/// and returns true; any exception, including a column that already exists, returns false.
		/// </summary>
		private bool AddColumn(string path, string columnName)
		{
			try
			{
				using (var connection = new SQLiteConnection($"Data Source={path}; Version=3;"))
				{
					connection.BusyTimeout = 2000;
					connection.Open();
					using (var command = new SQLiteCommand(string.Format(ADD_CATEGORY_COLUMNS, columnName), connection))
					{
						command.ExecuteNonQuery();
					}
				}
				return true;
			}
			catch (System.Exception ex)
			{
				return false;
			}
		}

		private List<string> GetColumnNames(string path)
		{
			var columnNames = new List<string>();
			try
			{
				using (var connection = new SQLiteConnection($"Data Source={path}; Version=3;"))
				{
					connection.BusyTimeout = 2000;
					connection.Open();
					using (var command = new SQLiteCommand(TABLE_INFO, connection))
					{
						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								columnNames.Add(reader["name"].ToString().ToLower());
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
			}
			return columnNames;
		}
	}

    /// <summary>
    /// Row model for CleanHistory. ID is filled only when rows are read back, because inserts let
    /// the database assign it, and Type is stored as its integer value.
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
