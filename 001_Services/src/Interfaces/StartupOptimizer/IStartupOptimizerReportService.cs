/*
 * Report sending for startup items and cookies: each report has a ShoudSend check paired with an
 * asynchronous send.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerReportService
    {
        bool ShoudSendOptimizerReport();

        /// <summary>
        /// Takes the Windows startup items followed by five browser lists, each passed as a
        /// separate argument in this fixed order.
        /// </summary>
        Task SendOptimizerReport(IEnumerable<StartupItem> windows, IEnumerable<StartupItem> chrome, IEnumerable<StartupItem> firefox, IEnumerable<StartupItem> ie, IEnumerable<StartupItem> opera, IEnumerable<StartupItem> edge);

        bool ShoudSendCookiesReport();

        /// <summary>
        /// Takes cookie report items for the same five browsers as separate lists.
        /// </summary>
        Task SendCookiesReport(IEnumerable<CookieReportItem> chrome, IEnumerable<CookieReportItem> firefox, IEnumerable<CookieReportItem> ie, IEnumerable<CookieReportItem> opera, IEnumerable<CookieReportItem> edge);
    }
}
