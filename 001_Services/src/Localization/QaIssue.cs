/*
 * Describes one problem found by a language check: an issue code, the key, a kind and a detail,
 * plus whether its kind must stop the build. IsError lists the error kinds inline and ErrorKinds
 * repeats them as an array, so a new kind has to be added to both.
 */
using System.Collections.Concurrent;

namespace Services.Localization
{
    /// <summary>One problem found by <see cref="LangQA"/>.</summary>
    public sealed class QaIssue
    {
        public string Code { get; }          // LOC-001 ...
        public string Key  { get; }
        public string Kind { get; }          // placeholders | format | dnt | ...
        public string Detail { get; }

        /// <summary>True for problems the build must stop on.</summary>
        public bool IsError
        {
            get
            {
                // The comparison is exact and case-sensitive; any kind not listed counts as not an
                // error.
                return Kind == "placeholders" || Kind == "format" || Kind == "dnt"
                    || Kind == "glossary" || Kind == "wrong-script" || Kind == "unknown-key" || Kind == "file";
            }
        }

        public QaIssue(string code, string key, string kind, string detail)
        {
            Code = code; Key = key; Kind = kind; Detail = detail;
        }

        public override string ToString() { return Code + " " + Key + " [" + Kind + "] " + Detail; }

        public static readonly string[] ErrorKinds = { "placeholders", "format", "dnt", "glossary", "wrong-script", "unknown-key", "file" };
    }
}
