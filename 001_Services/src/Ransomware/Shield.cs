/*
 * Data types for the ransomware shield: the protected-folder configuration, a record of one
 * blocked write, and the antivirus status from which owner-facing text is built through Loc.
 */
using Newtonsoft.Json;
using Serilog;
using Services.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Services.Ransomware
{
    /// <summary>
    /// What the protected folders are and whose writes they let through.
    /// </summary>
    public class ShieldSettings
    {
        public bool Enabled { get; set; } = true;

        public List<string> Folders { get; set; } = new List<string>();

        public List<string> Removed { get; set; } = new List<string>();

        public List<string> AllowedPrograms { get; set; } = new List<string>();
    }

    /// <summary>
    /// One write that was stopped.
    /// </summary>
    public class ShieldEvent
    {
        public DateTime WhenUtc { get; set; }

        public string Program { get; set; }

        public string Path { get; set; }

        public string Target { get; set; }

        public string Source { get; set; }

        public string Result { get; set; }
    }

    /// <summary>
    /// Whether another program has taken over the antivirus role.
    /// </summary>
    public class AntivirusStatus
    {
        public string ActiveName { get; set; }

        public bool DefenderActive { get; set; }

        public string OtherAvNote
        {
            get
            {
                // Returns null when the built-in product is active or no other product name is
                // known, so callers can show the note only when there is text.
                return !DefenderActive && !string.IsNullOrEmpty(ActiveName)
                    ? Loc.F("Engine.Ransomware.OtherAvNote", ActiveName)
                    : null;
            }
        }

        public string OfflineScanAdvice
        {
            get
            {
                // When the built-in product is active, its own offline advice is used whatever
                // ActiveName holds.
                if (DefenderActive) return Loc.T("Engine.Ransomware.DefenderOffline");
                // A null or empty ActiveName falls back to the generic advice.
                return !string.IsNullOrEmpty(ActiveName)
                    ? Loc.F("Engine.Ransomware.OtherOffline", ActiveName)
                    : Loc.T("Engine.Ransomware.OtherOfflineGeneric");
            }
        }
    }
}
