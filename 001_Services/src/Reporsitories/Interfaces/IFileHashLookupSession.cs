/*
 * Disposable lookup session that finds a spyware definition by content hash or by file path.
 */
using System;
using Services.Models.Antispyware;

namespace Services.Reporsitories.Interfaces
{
    public interface IFileHashLookupSession : IDisposable
    {
        FileSpywareDefinition GetByFileContentHash(string hash);

        FileSpywareDefinition LookupFile(string path);
    }
}
