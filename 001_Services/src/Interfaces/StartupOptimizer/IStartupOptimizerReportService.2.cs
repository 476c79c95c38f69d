/*
 * Declares two reports, each gated by its own should-send check: startup items grouped by Windows
 * and five browsers, and tracking cookies grouped by the same five browsers.
 */
using Services.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerReportService
    {
        bool ShoudSendOptimizerReport();

        /// <summary>
        /// Each argument holds one source's items, and only the parameter order tells which source
        /// is which, so callers must keep this order.
        /// </summary>
        Task SendOptimizerReport(
            IEnumerable<StartupItem> windows,
            IEnumerable<StartupItem> chrome,
            IEnumerable<StartupItem> firefox,
            IEnumerable<StartupItem> ie,
            IEnumerable<StartupItem> opera,
            IEnumerable<StartupItem> edge);

        bool ShoudSendCookiesReport();

        Task SendCookiesReport(
            IEnumerable<CookieReportItem> chrome,
            IEnumerable<CookieReportItem> firefox,
            IEnumerable<CookieReportItem> ie,
            IEnumerable<CookieReportItem> opera,
            IEnumerable<CookieReportItem> edge);
    }
}
