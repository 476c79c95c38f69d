/*
 * Declares the file spyware definition store, on top of versioning. It has an availability check,
 * a lookup by file content hash, bulk inserts of names and hashes from update items, a delete by
 * hash, and a stability check.
 */
using Services.Models.Antispyware;
using Services.Models.DatabaseUpdate;
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    public interface IFileSpywareDefinitionRepository : IRepositoryBase
    {
        bool IsRepositoryAvailable { get; }

        FileSpywareDefinition GetByFileContentHash(string hash);

        int InsertNames(List<DatabaseUpdateItem> databaseUpdateItems);

        int InsertHashes(List<DatabaseUpdateItem> databaseUpdateItems);

        int DeleteASFileDefs(string hash);

        bool IsDatabaseStable();
    }
}
