/*
 * Tracks, in a per-user flag file, whether the one-time removal of duplicated reminder tasks has
 * run for the current assembly version. Due stays true until Done writes that version into the
 * file, so a version change makes the cleanup due again.
 */
using System;
using System.IO;

namespace Services.Reminders.Impl
{
    /// <summary>
    /// Temporarily tasks were recreated, we need to remove duplicates,
    /// this should be done only once after release (there is a flag file for that)
    /// </summary>
    public static class OldTasksRemoval
    {
        public static string File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "old-tasks-removed.txt");

        public static Func<string> Version = () =>
        {
            try
            {
                return typeof(OldTasksRemoval).Assembly.GetName().Version.ToString();
            }
            catch (Exception)
            {
            	return "?";
            }
        };

        public static bool Due()
        {
            try
            {
                // Due when the file is missing or holds another version; a read error also counts
                // as due, so the cleanup repeats rather than being skipped.
                return !System.IO.File.Exists(File) || System.IO.File.ReadAllText(File).Trim() != Version();
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static void Done()
        {
            try
            {
                // Creating the folder first lets the very first write succeed; any failure is
                // swallowed and leaves the cleanup due.
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, Version());
            }
            catch (Exception)
            {
            }
        }
    }
}
