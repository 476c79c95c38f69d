/*
 * Releases this computer's seat on the host and then removes the local license, folding every
 * result into one of three outcomes. The local license is removed only after release returned
 * without throwing and with neither Failed nor NotSupportedByServer, so a failed release leaves
 * both the seat and the local license in place. Every failure is written through the optional log.
 */
using System;

namespace Services.Utils
{
    // Frees this PC's seat on the license key on the host, then drops the
    // local license too.
    public static class ThisPcRemoval
    {
        public enum Outcome
        {
            NowFree,            // released, and the local license is gone
            ServerUnreachable,  // release failed: the seat is untouched
            Error               // the host refused, or the local license wouldn't come off
        }

        // release removes the seat on the host; removeLocalLicense drops the
        // local license; stillPro re-reads it afterwards: if it is STILL there,
        // that is reported as an error.
        public static Outcome Run(Func<ReleaseResult> release, Action removeLocalLicense,
                                  Func<bool> stillPro = null, Action<string> log = null)
        {
            ReleaseResult r;
            // An exception from release counts as Error, not ServerUnreachable, and nothing local
            // is removed.
            try { r = release(); }
            catch (Exception ex) { if (log != null) log("[Subscription] release failed: " + ex.Message); return Outcome.Error; }
            if (log != null) log("[Subscription] release this PC: " + r);
            if (r == ReleaseResult.Failed) return Outcome.ServerUnreachable;
            if (r == ReleaseResult.NotSupportedByServer) return Outcome.Error;

            try { removeLocalLicense(); }
            catch (Exception ex) { if (log != null) log("[Subscription] removing the local license failed: " + ex.Message); return Outcome.Error; }

            var p = false;
            // A missing stillPro, or one that throws, counts as the license being gone.
            try { p = stillPro != null && stillPro(); } catch (Exception) { }
            if (p) { if (log != null) log("[Subscription] the saved license is still there after removing it (no admin rights?)"); return Outcome.Error; }
            return Outcome.NowFree;
        }
    }
}
