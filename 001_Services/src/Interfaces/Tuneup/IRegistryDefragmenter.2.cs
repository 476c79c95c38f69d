/*
 * Declares registry defragmentation: a synchronous run in a chosen mode that returns an integer, a
 * stop call, and a progress event. Because the run is synchronous, a running defragmentation can
 * only be stopped from another thread.
 */
using Services.Tuneup;

using System;

namespace Services.Interfaces.Tuneup
{
    public interface IRegistryDefragmenter
    {
        event EventHandler<RegistryDefragProgressEventArgs> RegistryDefragProgressUpdated;
        int RegistryDefrag(DefragmentationMode defragmentationMode);

        void StopRegistryDefrag();
    }
}
