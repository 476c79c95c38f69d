/*
 * Event data for registry defragmentation progress.
 */
using System;

namespace Services.Tuneup
{
    public class RegistryDefragProgressEventArgs : EventArgs
    {
    }
}
