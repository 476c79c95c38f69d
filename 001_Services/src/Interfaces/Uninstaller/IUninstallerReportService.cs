/*
 * Decides whether an uninstaller report is due, and sends it asynchronously.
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
