/*
 * One Office add-in as OfficeAddins reads it: the app that loads it, its ProgID and registry key,
 * its name, kind and file, the LoadBehavior switch, Office's and policy's say on it, its recorded
 * load time and trust rating, and the keys of duplicate registrations merged into it.
 */
using System;
using System.Collections.Generic;
using Services.TrustRating;

namespace Services.StartupManager
{
    /// <summary>
    /// A COM or VSTO add-in of Outlook, Word, Excel or PowerPoint. Root and Key locate the
    /// registration whose LoadBehavior is shown; OtherKeys lists the merged copies switched with it.
    /// </summary>
    public class OfficeAddin
    {
        /// <summary>Outlook, Word, Excel or PowerPoint.</summary>
        public string App { get; set; }
        public string ProgId { get; set; }
        /// <summary>Hive name, "HKCU" or "HKLM".</summary>
        public string Root { get; set; }
        public string Key { get; set; }
        public bool ClickToRun { get; set; }
        public bool Is32 { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int LoadBehavior { get; set; }
        /// <summary>"COM" or "VSTO".</summary>
        public string Kind { get; set; }
        public string File { get; set; }
        public bool DisabledByOffice { get; set; }
        public bool ManagedByPolicy { get; set; }
        /// <summary>Average load time Office recorded, in milliseconds; null when none.</summary>
        public double? LoadMs { get; set; }
        public TrustResult Trust { get; set; }
        /// <summary>Hive and key of each duplicate registration merged into this entry.</summary>
        public List<Tuple<string, string>> OtherKeys { get; set; } = new List<Tuple<string, string>>();

        /// <summary>Whether LoadBehavior loads the add-in at startup.</summary>
        public bool Enabled
        {
            get { return OfficeAddins.IsOn(LoadBehavior); }
        }
    }
}
