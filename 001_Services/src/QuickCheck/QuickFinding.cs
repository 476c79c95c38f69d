/*
 * Describes one reviewable finding, carrying its display texts, file path and backend name, plus
 * delegates that remove or repair it through a RescueCenter, which the caller supplies.
 */
using System.IO;
using Services.Localization;
using Services.Rescue;
using Services.Utils;

namespace Services.QuickCheck
{
    /// <summary>One row the user can review: a file, a key, a setting, an event — anything the
    /// check reports. <see cref="Remove"/> is how a row knows how to undo itself; the view never
    /// needs to know which place it's looking at.</summary>
    public class QuickFinding
    {
        /// <summary>
        /// The kind of place the finding was found in, shown to the user.
        /// </summary>
        public string Place { get; set; }
        /// <summary>
        /// Display name of the finding.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Extra text shown alongside the name.
        /// </summary>
        public string Detail { get; set; }
        /// <summary>the file behind the row, so "Open location" can select it in Explorer</summary>
        public string Path { get; set; }
        /// <summary>what the backend calls it (threat id, action name)</summary>
        public string Threat { get; set; }
        /// <summary>true by default: everything the engine flags is selected. <b>The user can clear a box.</b></summary>
        public bool Checked { get; set; } = true;

        /// <summary>Removes the finding, using the rescue area for backups.</summary>
        public System.Action<RescueCenter> Remove { get; set; }

        /// <summary>Auto-repair for rows the UI offers a Fix button on.</summary>
        public System.Func<RescueCenter, FixResult> Fix { get; set; }

        /// <summary>The object the row was built from.</summary>
        public object Source { get; set; }
    }
}
