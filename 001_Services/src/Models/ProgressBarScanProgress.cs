/*
 * Carries a single scan progress value for a progress bar, fixed at construction.
 */
namespace Services.Models
{
    public class ProgressBarScanProgress
    {
        public ProgressBarScanProgress(float progressPercentage)
        {
            ScanProgress = progressPercentage;
        }

        public float ScanProgress { get; private set; }
    }
}
