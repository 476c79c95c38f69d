/*
 * Drive shredding: StartDriveShredding works on the selected drives with the chosen operation and
 * shred type and is cancellable by token, CancelDriveShredding stops it asynchronously, and
 * progress arrives through an event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.DriveShredder;
using Services.Models.Antispyware;

namespace Services.Interfaces.DriveShredder
{
    public interface IDriveShredderService
    {
        Task StartDriveShredding(List<SpywareOptionInfo> selectedDrives, ShredOperation shredOperation, ShredType shredType, CancellationToken cancellationToken);

        Task CancelDriveShredding();

        event EventHandler<DriveShredderProgressEventArgs> DriveShredderProgressUpdated;
    }
}
