/*
 * Broad threat classes; Unknown is zero, so an unclassified item defaults there.
 */
namespace Services.Definitions
{
	public enum ThreatCategory
	{
		Unknown,
		Spyware,
		Adware,
		Pup,
		Hijacker,
		Stealer,
		Monitoring,
		Trojan,
		Ransomware,
		Other
	}
}
