/*
 * Keeps a running count of restored files until the user is told, in one JSON file under the
 * machine-wide application data folder. Add sums counts, Pending reads them and MarkShown deletes
 * the file, all under one lock.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Services.Admin;

namespace Services.Antispyware
{
    /// <summary>
    ///     Counts files put back after a pulled detection until the user has been told.
    ///     State lives in one small file. Entirely best-effort.
    /// </summary>
    public static class RestoreNotice
    {
        /// <summary>
        /// This field is assignable. Its name hides System.IO.File inside this class, which is why
        /// Load spells out System.IO.File.
        /// </summary>
        public static string File = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraleRel", "restore-notice.json");
        private static readonly object Gate = new object();
        /// <summary>
        /// Count is the total awaiting the notice. SinceUtc is set when the first unannounced
        /// restore is recorded, and later Add calls keep it.
        /// </summary>
        private class State
        {
            public int Count;
            public DateTime SinceUtc;
        }
        /// <summary>
        ///     Everything restored and not yet announced adds up to one notice.
        /// </summary>
        public static void Add(int restored)
        {
            // Zero or negative counts change nothing.
            if (restored <= 0)
            {
                return;
            }
            lock (Gate)
            {
                try
                {
                    // Example: a stored Count of 2 plus Add(3) writes 5, and with no file a new
                    // state starts at 3. A failed write drops this addition.
                    State s = Load() ?? new State { SinceUtc = DateTime.UtcNow };
                    s.Count += restored;
                    DataFiles.WriteAllText(File, JsonConvert.SerializeObject(s));
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        ///     How many restored files wait for the notice. Zero when nothing is pending.
        /// </summary>
        public static int Pending()
        {
            lock (Gate)
            {
                State s = Load();
                // A negative stored count reads as zero.
                return s == null ? 0 : Math.Max(0, s.Count);
            }
        }
        /// <summary>
        ///     The notice went out: forget the count.
        /// </summary>
        public static void MarkShown()
        {
            lock (Gate)
            {
                try
                {
                    DataFiles.Delete(File);
                }
                catch (Exception)
                {
                }
            }
        }
        private static State Load()
        {
            try
            {
                // A missing or unreadable file gives null, which Pending reports as zero and Add
                // replaces with a fresh state.
                return System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<State>(System.IO.File.ReadAllText(File)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
