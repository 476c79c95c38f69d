/*
 * One program as the software updater lists it: winget's id, name, installed and available
 * versions and source, the update state with the reason when it can't be updated here, and for
 * self-updating programs the matching list entry, the installed-programs entry and the trigger
 * that would start the program's own update.
 */
using Services.SoftwareUpdater;

namespace Services.Models
{
    public class SoftwareUpdate
    {
        /// <summary>winget package id; empty for entries built from installed programs only.</summary>
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Installed version as winget shows it, possibly "Unknown" or "&lt; 1.2".</summary>
        public string Version { get; set; }
        /// <summary>The catalog's newer version; empty when none is offered.</summary>
        public string AvailableVersion { get; set; }
        public string Source { get; set; }
        public string Publisher { get; set; }
        public SoftwareUpdateState State { get; set; }
        /// <summary>Localized reason, set only with State NotUpdatableHere.</summary>
        public string NotUpdatableReason { get; set; }
        /// <summary>Set when the row came from a table winget asks to target explicitly.</summary>
        public bool RequiresExplicitTarget { get; set; }

        /// <summary>The installed-programs entry matched by name, or null.</summary>
        public InstalledProgram Installed { get; set; }
        /// <summary>The self-updating list entry, set when State is SelfUpdating.</summary>
        public SelfUpdatingProgram SelfUpdate { get; set; }
        /// <summary>The first of SelfUpdate's triggers usable on this PC, or null.</summary>
        public SelfUpdateTriggerSpec Trigger { get; set; }

        /// <summary>Whether winget offers a version for this entry (its Available column is filled).</summary>
        public bool HasNewerVersion => !string.IsNullOrWhiteSpace(AvailableVersion);

        /// <summary>The state's name, as written to the log.</summary>
        public string StateKey => State.ToString();
    }
}
