using System;
using System.Data.SQLite;

namespace Services.Reporsitories
{
    /// <summary>
    /// Plain data holder for one cleaned item. Only ID refers to the database record; the other
    /// properties are never checked here, so any of the strings may be null.
    /// </summary>
    public class CleanHistoryItem
    {
        // properties
        /// <summary>
        /// Database record id
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Idnetifier for scan
        /// </summary>
        public string ScanId { get; set; }

        /// <summary>
        /// Path for file cleaned file
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of cleaned item (File, Registry or TrackingCookies)
        /// </summary>
        public CleanHistoryItemType Type { get; set; }

        /// <summary>
        /// Clean timestamp
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Category of cleaned issue
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Root category of cleaned issue
        /// </summary>
        public string RootCategory { get; set; }
    }

    /// <summary>
    /// Members take implicit values 0, 1 and 2, so reordering or inserting before the last one
    /// changes the number behind each name wherever it is kept as an integer. A new item defaults
    /// to File.
    /// </summary>
    public enum CleanHistoryItemType
    {
        File,
        Registry,
        TrackingCookies
    }
}
