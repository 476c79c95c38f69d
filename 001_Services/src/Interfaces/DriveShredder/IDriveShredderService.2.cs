/*
 * Declares drive shredding: StartDriveShredding takes the selected drives, an operation, a shred
 * type and a cancellation token, progress comes through an event, and CancelDriveShredding is a
 * separate asynchronous stop.
 */
using Services.DriveShredder;
using Services.Models.Antispyware;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces.DriveShredder
{
    public interface IDriveShredderService
    {
        Task StartDriveShredding(List<SpywareOptionInfo> selectedDrives, ShredOperation shredOperation, ShredType shredType, CancellationToken cancellationToken);

        Task CancelDriveShredding();

        event EventHandler<DriveShredderProgressEventArgs> DriveShredderProgressUpdated;
    }
}
