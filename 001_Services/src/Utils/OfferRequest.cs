/*
 * What this computer tells the license server when it asks for an offer. OfferEngine.BuildNextUrl
 * turns it into the /next query; RequestForThisPc fills it from this PC, and Next adds the shown
 * ids and, without an install id, the last shown time.
 */
using System;
using System.Collections.Generic;

namespace Services.Utils
{
    public sealed class OfferRequest
    {
        /// <summary>
        /// The per-installation install id; null or empty when this install was never linked.
        /// </summary>
        public string Iid { get; set; }
        public string Version { get; set; }
        public string Lang { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// "expired" or "free"; anything other than "expired" is sent as "free".
        /// </summary>
        public string Edition { get; set; }
        public int Scans { get; set; }
        public DateTime? Installed { get; set; }
        public DateTime? LastShownUtc { get; set; }
        public List<string> Shown { get; set; }
    }
}
