/*
 * Report of what Apply did with one answer. It is written by the service into the results folder
 * under the request's Id and read once by the waiting alert. Every flag defaults to false, so a
 * result written after a failed Apply reports that nothing happened.
 */
using System;

namespace Services.Blocker
{
    // What Apply actually did with an answer, written beside the pending file
    // so the alert can say so instead of assuming.
    public class BlockerAlertResult
    {
        public string Id { get; set; }
        public bool Resumed { get; set; }

        // The process was killed.
        public bool Stopped { get; set; }

        // Lock Mode is off after the answer.
        public bool LockModeOff { get; set; }

        // The uninstaller of a remote access tool was started.
        public bool UninstallerStarted { get; set; }

        // When the result was made.
        public DateTime WhenUtc { get; set; } = DateTime.UtcNow;
    }
}
