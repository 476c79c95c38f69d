/*
 * Declares an error fixer that is also a disposable scanner and an observable of fix progress.
 * ErrorRepairStart takes the errors, a clean history repository and a cancellation token, and
 * returns an integer asynchronously.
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
