/*
 * Declares a check for whether a drivers report should be sent, and the asynchronous send.
 */
using System.Threading.Tasks;

namespace Services.Interfaces.DriversUpdater
{
    public interface IDriversReportService
    {
        bool ShouldSendDriversReport();

        Task SendDriversReport();
    }
}
