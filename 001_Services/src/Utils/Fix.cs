/*
 * Cleaning enums: reasons an item was skipped, from not selected to not confirmed, and the file
 * error categories that group items for cleaning.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using Services.Rescue;

namespace Services.Utils
{
    public enum CleanSkipReason
    {
        NotSelected,
        BrowserOpen,
        InUse,
        NeedsAdmin,
        NeedsYou,
        Failed,
        AlreadyGone,
        NotConfirmed,
        StillInProgress,
        NotVerified
    }

    public enum ErrorTypeCategory
    {
        WindowsFiles, WindowsExplorerFiles, BrowserFiles, ApplicationFiles
    }
}
