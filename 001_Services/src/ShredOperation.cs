/*
 * Declares two shred operation modes, numbered 0 and 1.
 */
namespace Services
{
    public enum ShredOperation
    {
        EmptySpace = 0,
        Full = 1
    }
}
