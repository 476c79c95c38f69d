/*
 * Kinds of progress reported during registry file checks, analysis and defragmentation.
 */
using System.ServiceProcess;
using Microsoft.Win32;

namespace Services.Tuneup
{
    public enum ProgressType
    {
        FileCheck,
        FileDefragInProgress,
        FileDefragCompleted,
        AnalyzeProgress,
        DefragmentationProgress
    }
}
