/*
 * Declares a disposable shredder. It shreds a sequence of files with a given shred type, takes the
 * total file count as a separate argument, and publishes FileShredProgressInfo to observers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models.FileShred;

namespace Services.Interfaces
{
    public interface IFileShredService : IDisposable, IObservable<FileShredProgressInfo>
    {
        Task ShredAsync(IEnumerable<string> files, ulong totalFileCount, ShredType shredType, CancellationToken cancellationToken);
    }
}
