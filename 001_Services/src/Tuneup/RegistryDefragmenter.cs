/*
 * Defines the defragmentation modes passed to IRegistryDefragmenter.RegistryDefrag, from analysis
 * only to defragmenting and optimizing. It also defines a set of progress kinds covering file
 * checks, per-file defragmentation, analysis and overall progress.
 */
using Microsoft.Win32;


using Services.Interfaces.Tuneup;
using Services.Utils;

namespace Services.Tuneup
{
    public enum DefragmentationMode
    {
        Analyze,
        Defragment,
        DefragmentAndOptimize
    }

    public enum ProgressType
    {
        FileCheck,
        FileDefragInProgress,
        FileDefragCompleted,
        AnalyzeProgress,
        DefragmentationProgress
    }
}
