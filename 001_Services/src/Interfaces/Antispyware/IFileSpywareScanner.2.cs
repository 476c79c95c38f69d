/*
 * Declares a scanner that returns the FileSpyware items it finds and also pushes those items and
 * scan progress to observers through its two IObservable sources.
 */
using System.Collections.Generic;

namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareScanner : System.IObservable<Services.Models.Antispyware.FileSpyware>, System.IObservable<Services.Models.FileSpywareScanProgressStatus>
    {
        System.Collections.Generic.IEnumerable<Services.Models.Antispyware.FileSpyware> Scan(System.Threading.CancellationToken scanCancellationToken, bool contextMenuScan);
    }
}
