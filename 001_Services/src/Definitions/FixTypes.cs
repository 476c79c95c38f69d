/*
 * Kinds of fix a scan result can carry, read through IFix.FixType to tell registry repairs,
 * spyware removals and file removals apart.
 */
namespace Services.Definitions
{
    public enum FixTypes
    {
        Registry,
        Spyware,
        File
    }
}
