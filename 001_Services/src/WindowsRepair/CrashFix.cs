/*
 * The catalog response attached to a crash group whose app has a specific known fix. No caller
 * reads its contents yet, so it carries no members.
 */
namespace Services.WindowsRepair
{
    /// <summary>Specific catalog response for one crashing app; see CrashGroup.Fix.</summary>
    public class CrashFix
    {
    }
}
