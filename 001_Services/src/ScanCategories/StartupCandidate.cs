/*
 * Plain data types for logon startup entries. StartupCandidate describes one entry with its file,
 * signer and where it was found, and UnusedStartupFinding pairs one with its last-use result and
 * the evidence text for the report.
 */
using Services.Usage;

namespace Services.ScanCategories
{
    /// <summary>
    /// One entry in the Windows registry's run-at-logon lists (Run / RunOnce,
    /// machine-wide and per-user) or Startup folder shortcuts.
    /// </summary>
    public class StartupCandidate
    {
        public string Name { get; set; }
        public string ExePath { get; set; }   // Normalized, quotes and %VAR% expanded.
        public string Publisher { get; set; }
        public string Signer { get; set; }
        /// <summary>
        /// Enabled and FileExists are separate, so an entry can be switched on while its target
        /// file is gone.
        /// </summary>
        public bool Enabled { get; set; }
        public bool FileExists { get; set; }
        public string RunKey { get; set; }    // Display path of the registry value or folder.
        public bool IsStartupFolder { get; set; }
        public object Data { get; set; }      // Registry value name or shortcut path, for restore.
    }

    public class UnusedStartupFinding
    {
        public StartupCandidate Item { get; set; }
        public LastUsedResult LastUsed { get; set; }
        public string Evidence { get; set; }
    }
}
