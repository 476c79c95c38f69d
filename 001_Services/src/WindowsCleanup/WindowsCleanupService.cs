/*
 * Scan asks each known handler, through Api, how much it holds on Drive and keeps only those
 * holding something. CleanChecked purges the items handed back, then measures each one again, so
 * the freed figure comes from the before and after difference rather than from the purge call
 * itself. Api and Drive are public fields, so a caller can swap the COM layer or the volume before
 * calling. A handler that throws or gives no answer is treated as absent, but a scan in which none
 * answer throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Services.WindowsCleanup
{
    /// <summary>The cleanup categories Windows offers only through its own
    /// Disk Cleanup handlers: each is measured and emptied through the
    /// handler Windows registered for it.</summary>
    public class WindowsCleanupService
    {
        public const string DeliveryOptimization = "Delivery Optimization Files";
        public const string PreviousInstallations = "Previous Installations";

        /// <summary>Every handler this service knows about with whether a
        /// clean takes it without being asked.</summary>
        public static readonly KeyValuePair<string, bool>[] Handlers =
        {
            new KeyValuePair<string, bool>("Delivery Optimization Files", false),

            // The previous Windows installation: not defaulted, since removing
            // it ends the possibility to roll back.
            new KeyValuePair<string, bool>("Previous Installations", false),

        };

        /// <summary>
        /// Defaults to the root of the system directory, such as "C:\". "C:\\" is used only when
        /// GetPathRoot returns null.
        /// </summary>
        public string          Drive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        public IVolumeCacheApi Api   = new VolumeCacheApi();

        public List<WindowsCleanupItem> Scan(CancellationToken token)
        {
            var items = new List<WindowsCleanupItem>();
            int answered = 0;
            foreach (var handler in Handlers)
            {
                token.ThrowIfCancellationRequested();
                long? bytes = null;
                // Any failure other than cancellation counts as no answer. This includes the
                // TimeoutException the default Api raises.
                try { bytes = Api.SpaceUsed(handler.Key, Drive, token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
                if (bytes == null) continue;      // not offered here, not a fault
                answered++;
                // A handler reporting zero still counts as answered but produces no item.
                if (bytes.Value > 0)
                    items.Add(new WindowsCleanupItem { Handler = handler.Key, Bytes = bytes.Value, DefaultOn = handler.Value });
            }
            // Nothing answering at all is "no", not "clean": a broken COM
            // registration or a call raising early would otherwise report an
            // empty volume rather than say the question couldn't be asked.
            if (answered == 0) throw new InvalidOperationException("no Windows cleanup handler answered");
            return items;
        }

        /// <summary>Empty every item this service offers. Returns what was
        /// actually freed, measured the same way a rescan would.</summary>
        public long Clean(IEnumerable<WindowsCleanupItem> items)
            => CleanChecked(items).Sum(r => r.Freed);

        /// <summary>Same, one result per item, so a caller knows which purges
        /// freed space and which didn't.</summary>
        public List<Result> CleanChecked(IEnumerable<WindowsCleanupItem> items)
        {
            var results = new List<Result>();
            // A purge that throws is recorded on its own item and the rest go on.
            foreach (var i in items ?? Enumerable.Empty<WindowsCleanupItem>())
            {
                // Items naming a handler outside Handlers produce no Result at all.
                if (Handlers.All(h => h.Key != i.Handler)) continue; // never invent one for an item we didn't offer
                var r = new Result { Item = i };
                try
                {
                    bool ok = Api.Purge(i.Handler, Drive, i.Bytes);
                    long? after = null;
                    try { after = Api.SpaceUsed(i.Handler, Drive, CancellationToken.None); }
                    catch (Exception) { }
                    // Scanned at 500 MB and re-measured at 120 MB, the item freed 380 MB. Growth
                    // is clamped to 0, and a failed re-measure also gives 0.
                    r.Freed = after.HasValue ? Math.Max(0, i.Bytes - after.Value) : 0;
                    // An error is set only when nothing was freed, so a refused purge that still
                    // freed space reports no error.
                    if (r.Freed == 0) r.Error = ok ? (after.HasValue ? "nothing was freed" : "couldn't measure it again") : "Windows refused";
                }
                catch (Exception ex) { r.Error = ex.Message; }
                results.Add(r);
            }
            return results;
        }

        /// <summary>
        /// Error stays null whenever Freed is above zero.
        /// </summary>
        public class Result { public WindowsCleanupItem Item = new WindowsCleanupItem(); public long Freed; public string Error; }
    }
}
