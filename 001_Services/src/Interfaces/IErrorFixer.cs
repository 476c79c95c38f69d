/*
 * Repairs a set of found errors, reporting progress to observers and taking a clean-history
 * repository and a cancellation token; it finishes with an integer result.
 */
using Services.Models;
using Services.Reporsitories.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces
{
	public interface IErrorFixer : IScanner, IDisposable, IObservable<ErrorFixProgressStatus>
	{
		Task<int> ErrorRepairStart(IEnumerable<ErrorModel> _errors, ICleanHistroyRepository cleanHistroyRepository, CancellationToken cancellationToken);
	}
}
