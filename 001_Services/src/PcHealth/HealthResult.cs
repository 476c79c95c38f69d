/*
 * Holds one health card's result. The factories build Unknown results with no pill or phrase, and
 * Good results whose pill defaults to the localized good text.
 */
using System.ServiceProcess;
using Microsoft.Win32;
using Services.Localization;
using Services.Models;

namespace Services.PcHealth
{
    /// <summary>One health card's verdict: its level, the phrase shown with the card, and the text on the pill.</summary>
    public class HealthResult
    {
        public string Card { get; set; }
        public HealthLevel Level { get; set; }
        public string Pill { get; set; }
        public string Phrase { get; set; }
        /// <summary>
        /// Only Warn and Bad count as flagged; Good and Unknown never do.
        /// </summary>
        public bool Flagged { get { return Level == HealthLevel.Warn || Level == HealthLevel.Bad; } }
        public static HealthResult Unknown(string card) { return new HealthResult { Card = card, Level = HealthLevel.Unknown }; }
        public static HealthResult Good(string card, string pill = null) { return new HealthResult { Card = card, Level = HealthLevel.Good, Pill = pill ?? Loc.T("Engine.Health.Pill.Good") }; }
    }
}
