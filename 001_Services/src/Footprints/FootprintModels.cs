/*
 * Defines the data for indicator patterns: a Footprint groups FootprintElement entries with
 * category, severity, an enabled flag, a version and hit thresholds. Each element carries a kind,
 * a primary value and optional qualifiers, patterns, hashes and a size. Internal fields for
 * precompiled regexes and host or root constraints start null or false here, so matching relies on
 * them being filled first.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Services.Footprints
{
    /// <summary>
    /// Single element definition of a footprint.
    /// </summary>
    public sealed class FootprintElement
    {
        public FootprintKind Kind { get; set; }
        /// <summary>Primary match value.</summary>
        public string Value { get; set; } = "";
        /// <summary>
        /// Which view carries this element: "system" | "user" | "app" | "any".
        /// </summary>
        public string View { get; set; } = "any";
        /// <summary>Browser qualifier: "ie" | "edge" | "chrome" | "firefox" | "any".</summary>
        public string Browser { get; set; } = "any";
        /// <summary>Where qualifier (proxy/script origin): "proxy" | "script" | "local" | "file" | "websocket" | "any".</summary>
        public string Where { get; set; } = "any";
        /// <summary>Registry value name. null = don't care; "" = default value.</summary>
        public string ValueName { get; set; }
        /// <summary>ValueData pattern for Registry / Detection.</summary>
        public string Data { get; set; }
        /// <summary>Rule Command pattern.</summary>
        public string Command { get; set; }
        /// <summary>Process ImagePath pattern.</summary>
        public string ImagePath { get; set; }
        /// <summary>MD5 hash for File elements.</summary>
        public string Md5 { get; set; }
        /// <summary>SHA256 hash for HTML elements.</summary>
        public string Sha256 { get; set; }
        /// <summary>Expected file size in bytes (HTML).</summary>
        public long? Size { get; set; }

        // Precompiled regexes.
        internal Regex ValueRx;
        internal Regex ValueNameRx;
        internal Regex DataRx;
        internal Regex CommandRx;
        internal Regex ImagePathRx;

        // Host / Root constraints (HTML, Favorite).
        internal string Host;
        internal string Root;
        internal bool BareFileName;
        internal bool IsThumbprint;

        /// <summary>
        /// Starts as an empty array rather than null, so callers can iterate Segments without a
        /// null check.
        /// </summary>
        internal string[] Segments = new string[0];

        /// <summary>
        /// ToString shows the kind name and Value, then the value name in brackets only when
        /// ValueName is set. A null ValueName adds nothing, while an empty one prints "
        /// [(Default)]", matching the convention that "" means the default value.
        /// </summary>
        public override string ToString() => FootprintDefinitions.KindName(Kind) + " " + Value + (ValueName != null ? " [" + (ValueName.Length == 0 ? "(Default)" : ValueName) + "]" : "");
    }

    /// <summary>
    /// An IOC definition: a set of typed elements that must co-occur in the same
    /// device/user/app snapshot for the pattern to "hit".
    /// </summary>
    public sealed class Footprint
    {
        /// <summary>
        /// Id and Name start as empty strings, so a new footprint never has null text in either.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "other";   // user | system | software | other
        public string Severity { get; set; } = "medium";   // critical | high | medium | low | info
        public bool Enabled { get; set; } = true;
        public int Version { get; set; } = 1;
        public int MinHits { get; set; } = 1;              // of Elements that must match
        /// <summary>true = every element must match (logical AND). false = MinHits suffices.</summary>
        public bool MatchAll { get; set; } = false;
        /// <summary>
        /// Elements starts as an empty list, so a new footprint can be filled by Add without first
        /// assigning a list.
        /// </summary>
        public List<FootprintElement> Elements { get; set; } = new List<FootprintElement>();
    }
}
