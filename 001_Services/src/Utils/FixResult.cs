/*
 * A small result object for a single fix: Done, or a CleanSkipReason with an optional Detail text,
 * built only through the Ok, Not and From factories. Note is the one property a caller may set
 * afterwards.
 */

namespace Services.Utils
{
    /// <summary>What actually happened with a fix: done, or why it couldn't be, with an optional detail.
    /// Note is an extra (usually blank) line a caller may attach to the result.</summary>
    public sealed class FixResult
    {
        /// <summary>
        /// Private setters mean only the factories below decide the outcome. Only Note can change
        /// after creation.
        /// </summary>
        public bool Done { get; private set; }
        public CleanSkipReason Reason { get; private set; }
        /// <summary>The specific text a skip is about (a host line, one leftover, a path) when that's known.</summary>
        public string Detail { get; private set; }
        /// <summary>
        /// Not included in ToString, so log text built from it leaves Note out.
        /// </summary>
        public string Note { get; set; }

        public static FixResult Ok() => new FixResult { Done = true };
        /// <summary>
        /// Detail is kept even when null, and ToString then leaves off the colon part.
        /// </summary>
        public static FixResult Not(CleanSkipReason why, string detail = null) => new FixResult { Done = false, Reason = why, Detail = detail };
        /// <summary>From any of the many "did it happen" booleans (backup succeeded, persist succeeded, ...): true
        /// is <see cref="Ok"/>, false is <see cref="CleanSkipReason.Failed"/> (we tried and the one operation itself failed).</summary>
        public static FixResult From(bool done, string detailIfNot = null) => done ? Ok() : Not(CleanSkipReason.Failed, detailIfNot);

        /// <summary>
        /// Example: Not(CleanSkipReason.Failed, "hosts line") prints "Failed: hosts line", and Ok()
        /// prints "done".
        /// </summary>
        public override string ToString()
            => Done ? "done" : Reason + (Detail != null ? ": " + Detail : "");
    }
}
