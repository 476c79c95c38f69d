/*
 * Versioned store of known startup files: lists them, rates an item's status with an option to
 * compare against the spyware database, inserts update items, and deletes one by hash.
 */
using Services.Definitions;
using Services.Models;
using System.Collections.Generic;
using Services.Models.DatabaseUpdate;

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
