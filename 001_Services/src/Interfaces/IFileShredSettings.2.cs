/*
 * Declares a read-only sequence of file names for shred settings.
 */
using System.Collections.Generic;

namespace Services.Interfaces
{
    public interface IFileShredSettings
    {
        IEnumerable<string> Files { get; }
    }
}
