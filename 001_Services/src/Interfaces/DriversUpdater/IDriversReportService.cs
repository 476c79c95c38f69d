/*
 * Decides whether a drivers report is due, and sends it asynchronously.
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
