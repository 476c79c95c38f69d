/*
 * Declares the startup optimizer store. It reads optimizer files and works out a StartupItem's
 * status, optionally also comparing against the spyware database. It inserts items from update
 * data and deletes them by hash.
 */
using Services.Definitions;
using Services.Models;
using Services.Models.DatabaseUpdate;

using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    public interface IStartupOptimizerFilesRepository : IRepositoryBase
    {
        List<OptimizerFile> GetDbOptimizerFiles();

        StartupItemStatus GetItemStatus(StartupItem item, bool compareWithSpywareDatabase);

        int InsertOptimizerItems(List<DatabaseUpdateItem> databaseUpdateItems);

        int DeleteOptimizerItem(string hash);
    }
}
