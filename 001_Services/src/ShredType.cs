/*
 * Declares shred methods; the value 3 is not assigned, so the numbers are not contiguous.
 */
namespace Services
{
    public enum ShredType
    {
        Simple = 0,
        Standard = 1,
        Medium = 2,
        RecycleBin = 4,
        OnePass = 5
    }
}
