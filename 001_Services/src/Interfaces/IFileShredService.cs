/*
 * Shreds files by the chosen ShredType and pushes progress to observers; the total file count is
 * passed in separately from the file sequence.
 */
using Services.Models.FileShred;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces
{
	public interface IFileShredService : IDisposable, IObservable<FileShredProgressInfo>
	{
		Task ShredAsync(IEnumerable<string> files, ulong totalFileCount, ShredType shredType, CancellationToken cancellationToken);
	}
}
