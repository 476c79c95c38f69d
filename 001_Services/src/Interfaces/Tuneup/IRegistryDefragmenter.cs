/*
 * Registry defragmenting: RegistryDefrag runs in the chosen mode and returns an int, progress
 * arrives by event, a run can be stopped, and LastRunFailed records failure.
 */
using System;
using Services.Tuneup;

namespace Services.Interfaces.Tuneup
{
    public interface IRegistryDefragmenter
    {
        event EventHandler<RegistryDefragProgressEventArgs> RegistryDefragProgressUpdated;

        int RegistryDefrag(DefragmentationMode defragmentationMode);

        void StopRegistryDefrag();

        bool LastRunFailed { get; }
    }
}
