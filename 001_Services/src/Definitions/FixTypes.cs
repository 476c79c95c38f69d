/*
 * Kinds of fix a scan result can carry, read through IFix.FixType to tell registry repairs from
 * spyware removals.
 */
namespace Services.Definitions
{
    public enum FixTypes
    {
        Registry,
        Spyware
    }
}
