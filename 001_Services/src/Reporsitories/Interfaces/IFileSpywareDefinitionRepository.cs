/*
 * Versioned spyware definition store: availability and stability checks, lookups by content hash
 * or path, batch inserts of names and hashes from database updates, and deletion by hash.
 */
using System.Collections.Generic;
using Services.Models.Antispyware;
using Services.Models.DatabaseUpdate;

namespace Services.Reporsitories.Interfaces
{
    public interface IFileSpywareDefinitionRepository : IRepositoryBase
    {
        bool IsRepositoryAvailable { get; }

        FileSpywareDefinition GetByFileContentHash(string hash);

        FileSpywareDefinition LookupFile(string path);

        int InsertNames(List<DatabaseUpdateItem> databaseUpdateItems);

        int InsertHashes(List<DatabaseUpdateItem> databaseUpdateItems);

        int DeleteASFileDefs(string hash);

        bool IsDatabaseStable();
    }
}
