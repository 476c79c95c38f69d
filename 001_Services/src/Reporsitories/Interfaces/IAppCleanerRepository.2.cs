/*
 * Declares a versioned repository that returns the apps known to the app cleaner.
 */
using Services.Models.AppCleaner;
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    public interface IAppCleanerRepository : IRepositoryBase
    {
        List<AppInfo> GetApps();
    }
}
