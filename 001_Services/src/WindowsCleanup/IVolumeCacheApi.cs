/*
 * The seam between WindowsCleanupService and the Disk Cleanup handlers: measure what one handler
 * holds on a drive, and ask it to purge. VolumeCacheApi is the real implementation; tests swap in
 * their own.
 */
using System.Threading;

namespace Services.WindowsCleanup
{
    /// <summary>
    /// Access to the Disk Cleanup handlers registered under the VolumeCaches key, by handler key
    /// name.
    /// </summary>
    public interface IVolumeCacheApi
    {
        /// <summary>
        /// Bytes the handler can free on the drive, or null when the handler is not available
        /// there or did not answer.
        /// </summary>
        long? SpaceUsed(string handler, string drive, CancellationToken token);

        /// <summary>
        /// Asks the handler to free space on the drive, targeting the given byte count (zero or
        /// less means what the handler itself reports). True when the handler accepted.
        /// </summary>
        bool Purge(string handler, string drive, long bytes);
    }
}
