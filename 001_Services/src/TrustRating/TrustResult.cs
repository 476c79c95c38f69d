/*
 * One trust verdict for a file, command line, URL or setting: the level, who published it, and
 * why it got that level. The rating service, the disk cache and every scanner build these with
 * object initializers; Publisher and Reason hold the English engine phrases that TrustDisplay
 * maps to localized text.
 */
namespace Services.TrustRating
{
    /// <summary>What the app thinks of one item, and the words behind that verdict.</summary>
    public class TrustResult
    {
        public TrustLevel Level { get; set; }
        /// <summary>The signer's name, or an engine phrase such as "Unsigned" or "File not found".</summary>
        public string Publisher { get; set; }
        /// <summary>Why the level was given; null when there's nothing to add.</summary>
        public string Reason { get; set; }
    }
}
