/*
 * One running program that a mode may put to sleep or close extra copies of, as IModeSystem
 * lists it.
 */
namespace Services.Modes
{
    public class ModeCandidate
    {
    }
}
