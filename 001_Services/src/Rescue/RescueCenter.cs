/*
 * Holds the data shapes of rescue points (steps, guards, entries and title arguments), along with
 * title rendering and the real registry accessor. Entries persist as JSON, while members marked
 * JsonIgnore are computed or set only at run time. RescueTitle keeps a catalog key and typed
 * arguments so that Display can render a title in the current language, falling back to stored
 * text when the key is unknown or rendering throws. RealRegistry maps hive names to 64-bit base
 * keys and carries out the reads, writes and deletes that AntiTrackingService uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Services.Rescue
{
    /// <summary>One reversal. Data, not code — a rescue point declares what to go back to.</summary>
    public class RescueStep
    {
        public RescueStepKind Kind { get; set; }
        public string Root { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public bool Existed { get; set; }
        public string ValueKind { get; set; }   // RegistryValueKind as text
        /// <summary>Prior value — object as string; the kind says how to read it back.</summary>
        public string Value { get; set; }
        public string Path { get; set; }
        public string Backup { get; set; }   // backup file name
        public string Previous { get; set; } // previous content, when small enough to hold inline
        public string Text { get; set; }     // a plain note
        /// <summary>State that must still hold if this step is to be undone, checked before anything is undone.</summary>
        public RescueGuard Guard { get; set; }
        /// <summary>
        /// If an EARLIER step (one undone before this one) refused because of its guard,
        /// this one steps back too.
        /// </summary>
        public bool SkipIfEarlierSkipped { get; set; }
    }

    /// <summary>Expectation checked before a step is undone.</summary>
    public class RescueGuard
    {
        /// <summary><c>regValue</c> | <c>task</c> (scheduled-task state).</summary>
        public string Kind { get; set; }
        // regValue
        public string Root { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public bool Existed { get; set; }
        public string ValueKind { get; set; }
        public string Value { get; set; }
        // task
        public string Task { get; set; }
        public bool TaskEnabled { get; set; }
    }

    public class RescueEntry
    {
        public string Id { get; set; }
        public DateTime WhenUtc { get; set; }
        public string Category { get; set; }
        /// <summary>Stored title text. Used when <see cref="TitleKey"/> is absent or unknown.</summary>
        public string Title { get; set; }
        /// <summary>
        /// Catalog key for the title — combined with <see cref="TitleCount"/> and <see cref="TitleArgs"/>,
        /// so the title renders in whatever language the UI is set to.
        /// </summary>
        public string TitleKey { get; set; }
        /// <summary>
        /// Arguments for the title's catalog key, in order. Kind "n" is a number; kind "token" names a
        /// vocabulary token and is translated before being substituted; anything else is literal text.
        /// </summary>
        public List<RescueArg> TitleArgs { get; set; }
        /// <summary>The count that picks the title's plural form.</summary>
        public long? TitleCount { get; set; }
        /// <summary>The file the entry is about.</summary>
        public string RelatedFile { get; set; }
        /// <summary>
        /// Persisted, and read by CanUndo, so an entry marked undone can't be undone again.
        /// </summary>
        public bool Undone { get; set; }
        public DateTime? UndoneUtc { get; set; }
        /// <summary>Set when a Windows restore point was created first.</summary>
        public bool RestorePointCreated { get; set; }
        /// <summary>Catalog key for the plain-language summary of what an Undo does (<see cref="DisplayHow"/>).</summary>
        public string HowKey { get; set; }
        /// <summary>Arguments for <see cref="HowKey"/> (<see cref="RescueArg"/>; a <c>token</c> name is translated before substitution).</summary>
        public List<RescueArg> HowArgs { get; set; }
        public List<string> Skipped { get; set; }
        /// <summary>Plain-language summary of what an Undo actually does.</summary>
        [JsonIgnore] public string DisplayHow => !string.IsNullOrEmpty(HowKey) ? RescueTitle.Display(HowKey, null, HowArgs, null) : null;
        /// <summary>Reversal supplied in code rather than as steps. Returns whether the undo succeeded. Not persisted.</summary>
        [JsonIgnore] public Func<bool> ExternalUndo { get; set; }
        /// <summary>
        /// Run-time only: assigned after loading and never written to JSON.
        /// </summary>
        [JsonIgnore] public string Folder { get; set; }
        [JsonIgnore] public bool UserStore { get; set; }
        /// <summary>
        /// Because the conditional operator binds last, the part before the question mark is the
        /// whole condition: a not-yet-undone entry with an ExternalUndo can always be undone, and
        /// otherwise it needs at least one step that isn't a Note.
        /// </summary>
        [JsonIgnore] public bool CanUndo => !Undone && ExternalUndo != null ? true : !Undone && Steps.Any(s => s.Kind != RescueStepKind.Note);
        /// <summary>The title as it should be shown: rendered from its catalog key in the current UI language when it has one, or the stored <see cref="Title"/> when it doesn't.</summary>
        [JsonIgnore] public string DisplayTitle => RescueTitle.Display(TitleKey, TitleCount, TitleArgs, Title);
        /// <summary>
        /// Starts empty so an entry built in code can have steps added straight away.
        /// </summary>
        public List<RescueStep> Steps { get; set; } = new List<RescueStep>();
    }

    /// <summary>One argument to a rescue entry's catalog key.</summary>
    public class RescueArg
    {
        public string Value { get; set; }
        /// <summary>"n" — a number (used for plural selection). "token" — a vocabulary token, translated. Otherwise taken literally.</summary>
        public string Kind { get; set; }
    }

    /// <summary>
    /// A rescue-entry title: a catalog key plus its arguments. Keeping the KEY and the ARGUMENTS
    /// is what lets the title follow the UI's language.
    /// </summary>
    public sealed class RescueTitle
    {
        /// <summary>The catalog key, or raw text.</summary>
        public string Key { get; }

        /// <summary>Null unless <see cref="Plural"/> was called.</summary>
        public long? Count { get; }
        public List<RescueArg> Args { get; }
        /// <summary>
        /// Private, so instances come only from Of and Plural, which pass every argument through
        /// Arg.
        /// </summary>
        RescueTitle(string key, long? count, List<RescueArg> args) { Key = key; Count = count; Args = args; }

        /// <summary>A title with arguments: <c>RescueTitle.Of("Engine.Rescue.UpdateSaved", RescueTitle.Token(name))</c>.</summary>
        public static RescueTitle Of(string key, params object[] args) => new RescueTitle(key, null, (args ?? new object[0]).Select(Arg).ToList());
        /// <summary>For titles whose text changes with a count — the count picks the plural form.</summary>
        public static RescueTitle Plural(string key, long count, params object[] args) => new RescueTitle(key, count, (args ?? new object[0]).Select(Arg).ToList());
        /// <summary>Names a vocabulary token so <see cref="Display"/> translates it rather than printing the key.</summary>
        public static RescueArg Token(string token) => new RescueArg { Value = token, Kind = "token" };
        /// <summary>As <see cref="Token"/>, but lower-cased in the current culture.</summary>
        public static RescueArg TokenLower(string token) => new RescueArg { Value = token, Kind = "token-lower" };
        /// <summary>
        /// The integral types listed become kind "n" in invariant digits, so 3 becomes Value "3",
        /// Kind "n". Other types, such as double or ulong, become literal text, and null becomes
        /// empty text.
        /// </summary>
        static RescueArg Arg(object a)
        {
            if (a is RescueArg r) return r;
            if (a is int || a is long || a is short || a is byte || a is uint) return new RescueArg { Value = Convert.ToInt64(a).ToString(System.Globalization.CultureInfo.InvariantCulture), Kind = "n" };
            return new RescueArg { Value = a == null ? "" : Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// Uses the key as its own fallback, so a title built from raw text rather than a catalog
        /// key shows that text.
        /// </summary>
        [JsonIgnore] public string Text => Display(Key, Count, Args, Key);

        /// <summary>
        /// Renders a stored title from its catalog key and arguments in the CURRENT language. Falls back
        /// to <paramref name="fallback"/> when there's no catalog key, the key is unknown, or rendering fails.
        /// </summary>
        public static string Display(string key, long? count, List<RescueArg> args, string fallback)
        {
            // With no key there is nothing to render, so the stored text is returned unchanged.
            if (string.IsNullOrEmpty(key)) return fallback;
            // Arguments are converted in order, and a null list counts as no arguments.
            var vals = (args ?? new List<RescueArg>()).Select(Value).ToArray();
            // Any exception from lookup, formatting or token translation gives back the fallback
            // instead of throwing.
            try
            {
                // A counted title needs the key's ".other" entry to exist, even if the bare key
                // exists. Example: key K with count 2 renders through Loc.P only when K.other is
                // in the catalog.
                if (count.HasValue)
                    return Services.Localization.Loc.HasKey(key + ".other")
                        ? Services.Localization.Loc.P(key, count.Value, vals)
                        : fallback;
                return Services.Localization.Loc.HasKey(key)
                    ? Services.Localization.Loc.F(key, vals)
                    : fallback;
            }
            catch (Exception) { return fallback; }
        }
        /// <summary>
        /// Turns one stored argument into the object handed to the formatter.
        /// </summary>
        static object Value(RescueArg a)
        {
            switch (a?.Kind)
            {
                // Text that doesn't parse as a long is passed on as the string, so a malformed
                // number still prints.
                case "n": return long.TryParse(a.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : (object)a.Value;
                case "token": return Services.TrustRating.TrustDisplay.Text(a.Value);
                // Lower-cases the translated token in the current UI culture, and a null
                // translation becomes empty text.
                case "token-lower": return (Services.TrustRating.TrustDisplay.Text(a.Value) ?? "").ToLower(Services.Localization.Loc.Culture);
                // An unknown or missing kind, or a null argument, passes the stored text through,
                // with null turned into empty text.
                default: return a?.Value ?? "";
            }
        }
    }

    /// <summary>Registry reads/writes against the real registry (64-bit view).</summary>
    public class RealRegistry : IRegistryAccess
    {
        /// <summary>
        /// HKLM and HKU map to their own hives, and every other root, including null, opens HKCU.
        /// All use the 64-bit view, and the caller disposes the returned key.
        /// </summary>
        protected internal static RegistryKey Base(string root)
        {
            switch (root)
            {
                case "HKLM": return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                case "HKU": return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                default: return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }
        }
        public bool TryGet(string root, string key, string name, out object value, out RegistryValueKind kind)
        {
            // Outputs are reset first, so a false result always comes with null and Unknown.
            value = null; kind = RegistryValueKind.Unknown;
            using (var b = Base(root))
            using (var k = b.OpenSubKey(key))
            {
                // Checking the name list first tells a missing value apart from one that reads as
                // null; names match ignoring case, as registry value names do.
                if (k == null || !k.GetValueNames().Contains(name ?? "", StringComparer.OrdinalIgnoreCase)) return false; // the null/empty name is the Default value
                kind = k.GetValueKind(name);
                // Expandable strings are read without expanding environment variables, so the text
                // returned is exactly what was stored.
                value = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                return true;
            }
        }
        public void Set(string root, string key, string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key writable and creates any missing part of the path, so a
            // value can be written under a policy key that doesn't exist yet.
            using (var b = Base(root))
            using (var k = b.CreateSubKey(key)) k.SetValue(name, value, kind);
        }
        public void Delete(string root, string key, string name)
        {
            // A missing key or missing value is a no-op: the key is opened writable only if
            // present, and DeleteValue is told not to throw when the value is absent. The key
            // stays even once it is empty.
            using (var b = Base(root))
            using (var k = b.OpenSubKey(key, true))
                k?.DeleteValue(name, false);
        }
        public IEnumerable<string> ValueNames(string root, string key)
        {
            // GetValueNames returns an array, so the names are complete before the keys are
            // disposed, and a missing key yields an empty array.
            using (var b = Base(root))
            using (var k = b.OpenSubKey(key))
                return k == null ? new string[0] : k.GetValueNames();
        }
    }
}
