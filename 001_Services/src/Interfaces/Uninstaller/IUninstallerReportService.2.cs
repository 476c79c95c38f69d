/*
 * Declares the should-send check and the asynchronous send for the uninstaller report.
 */
using System.Threading.Tasks;

namespace Services.Interfaces.Uninstaller
{
    public interface IUninstallerReportService
    {
        bool ShoudSendUninstallerReport();

        Task SendUninstallerReport();
    }
}
