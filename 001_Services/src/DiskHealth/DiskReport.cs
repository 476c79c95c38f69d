/*
 * The assessed state of one drive: display name and description, an estimated health percentage,
 * the count of bad spots, a verdict and one line of advice, with the reading it came from.
 */
namespace Services.DiskHealth
{
    /// <summary>
    /// Result of DiskHealthService.Assess. For NotAvailable drives HealthPercent and BadSpots stay
    /// zero.
    /// </summary>
    public class DiskReport
    {
        /// <summary>The reading assessed; its serial and model key the saved verdicts.</summary>
        public DiskReading Reading { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Estimated life left, 1 to 100.</summary>
        public int HealthPercent { get; set; }
        /// <summary>Reallocated, pending and uncorrectable sectors added together.</summary>
        public long BadSpots { get; set; }
        public DiskVerdict Verdict { get; set; }
        public string Line { get; set; }
        public bool LineIsWarning { get; set; }
    }
}
