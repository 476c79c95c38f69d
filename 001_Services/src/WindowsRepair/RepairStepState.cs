/*
 * States of one guided-repair step, from running to its outcome: done, skipped, fixed, nothing to
 * fix, or failed.
 */
namespace Services.WindowsRepair
{
    public enum RepairStepState
    {
        Running,
        Done,
        Skipped,
        Fixed,
        NothingToFix,
        Failed
    }
}
