/*
 * Drives the advanced system report. GetItemsAsync gathers the items, FixAsync repairs a chosen
 * subset, SaveReportAsync writes the report to a path, and SendReportAsync sends the file at a
 * path along with a name, email and description. Only GetMoreInfoAsync makes its token optional.
 */
using Services.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces
{
	public interface IAdvancedSystemReportService
	{
		Task<IEnumerable<SystemItem>> GetItemsAsync(CancellationToken cancellationToken);
		Task FixAsync(IEnumerable<SystemItem> itemsToFix, CancellationToken cancellationToken);
		Task SaveReportAsync(string reportFilePath, CancellationToken cancellationToken);
		Task SendReportAsync(string name, string email, string description, string reportFilePath, CancellationToken cancellationToken);
		Task<string> GetMoreInfoAsync(SystemItem selectedItem, CancellationToken? cancellationToken = default(CancellationToken?));
	}
}
