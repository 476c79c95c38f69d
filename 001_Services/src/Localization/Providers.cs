/*
 * Provides the two translation sources that Loc.Apply asks in order: a pack folder under the
 * common application data folder, and whatever folder Loc.LangFolder names. Both read a language's
 * table through StringTable.LoadCulture. Any exception a provider throws is caught and logged by
 * Apply.
 */
using System;
using System.IO;

namespace Services.Localization
{
    /// <summary>
    /// The translations under <see cref="Loc.LangFolder"/>.
    /// </summary>
    public sealed class BuiltInProvider : ILocProvider
    {
        public string Name { get { return "builtin"; } }
        public StringTable Load(string code, Action<string> log)
        {
            // Reads LangFolder on each load, so a folder set after startup is used at the next
            // Apply.
            return StringTable.LoadCulture(code, Loc.LangFolder, log);
        }
    }

    /// <summary>
    /// The Definitions\lang folder under the common application data folder.
    /// </summary>
    public sealed class PackFolderProvider : ILocProvider
    {
        public string Name { get { return "pack"; } }
        public string Folder { get; }

        public PackFolderProvider(string folder = null)
        {
            // A null folder selects the default location; passing a folder points the provider
            // elsewhere.
            Folder = folder ?? DefaultFolder;
        }

        public static string DefaultFolder
        {
            get
            {
                // Any failure building the path gives an empty string, which makes Load return an
                // empty table.
                try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Definitions", "lang"); }
                catch { return ""; }
            }
        }

        public StringTable Load(string code, Action<string> log)
        {
            // An empty folder short-circuits to StringTable.Empty, which Apply then drops from the
            // chain.
            return string.IsNullOrEmpty(Folder) ? StringTable.Empty : StringTable.LoadCulture(code, Folder, log);
        }
    }
}
