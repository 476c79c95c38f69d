/*
 * Describes one security check result: what was checked, its current and recommended state, how
 * serious it is, which repair level applies and which firewall profile it concerns.
 */
namespace Services.SecurityChecks
{
    public class SecurityCheckItem
    {
        public string Category { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string CurrentStatus { get; set; }
        public string RecommendedStatus { get; set; }
        public SecuritySeverity Severity { get; set; }
        public SecurityRepair Repair { get; set; }

        /// <summary>Ilgili guvenlik duvari profili.</summary>
        public int FirewallProfile { get; set; }

        /// <summary>
        /// Only Warning and Critical count as issues; Ok and Info results do not.
        /// </summary>
        public bool IsIssue => Severity == SecuritySeverity.Warning || Severity == SecuritySeverity.Critical;

        public override string ToString()
        {
            // Uses the enum name for severity, giving text such as [Critical] followed by
            // category, name and both statuses.
            return $"[{Severity}] {Category} / {Name}: {CurrentStatus} (recommended: {RecommendedStatus})";
        }
    }
}
