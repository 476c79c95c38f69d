/*
 * One autostart entry found by PersistenceScanner: where it lives, what it runs and how far it is
 * trusted. The location fields (RegRoot with RegKey and RegValue, RegKeyTree, TaskName,
 * ServiceName, WmiPath, Clsid) are filled only for the kind of entry they describe, and Remove
 * picks its removal branch from whichever one is set. Flags collects the reasons an entry looks
 * wrong, and IsIssue is the scan's own call on whether the entry is a problem.
 */
using System.Collections.Generic;
using Services.TrustRating;

namespace Services.Persistence
{
    /// <summary>Something that makes software start by itself, as one row of the scan.</summary>
    public class PersistenceItem
    {
        /// <summary>One of <see cref="PersistenceScanner.Categories"/>; removal compares it exactly.</summary>
        public string Category { get; set; }
        public string Name { get; set; }
        /// <summary>Where the entry lives, as shown: a registry path, a file, or a task path.</summary>
        public string Location { get; set; }
        /// <summary>The command line or file the entry runs.</summary>
        public string Command { get; set; }
        /// <summary>The program the command starts, when one could be told apart from its arguments.</summary>
        public string FilePath { get; set; }

        /// <summary>A single registry value: hive ("HKCU", "HKLM"), key and value name.</summary>
        public string RegRoot { get; set; }
        public string RegKey { get; set; }
        public string RegValue { get; set; }
        /// <summary>A whole registry key registration under <see cref="RegRoot"/>, used when RegKey is null.</summary>
        public string RegKeyTree { get; set; }
        /// <summary>The Task Scheduler path, such as "\Vendor\Updater".</summary>
        public string TaskName { get; set; }
        /// <summary>The service's key name under HKLM\SYSTEM\CurrentControlSet\Services.</summary>
        public string ServiceName { get; set; }
        /// <summary>The consumer's path in root\subscription, such as Class.Name="name".</summary>
        public string WmiPath { get; set; }
        /// <summary>A shell extension's braced CLSID.</summary>
        public string Clsid { get; set; }

        public TrustLevel Trust { get; set; }
        public string Publisher { get; set; }
        /// <summary>An extra line about the entry; null when there's nothing to add.</summary>
        public string Note { get; set; }
        /// <summary>
        /// Reasons the entry looks wrong. Starts empty so the readers can add to it straight away.
        /// </summary>
        public List<string> Flags { get; set; } = new List<string>();

        /// <summary>
        /// The scan rates this entry as a problem. Only Suspicious counts: an Unknown entry is not
        /// known to be harmful, and the service refuses to remove anything that isn't.
        /// </summary>
        public bool IsIssue => Trust == TrustLevel.Suspicious;
    }
}
