/*
 * Versioned repository that returns the AppInfo list for app cleaning.
 */
using System.Collections.Generic;
using Services.Models.AppCleaner;

namespace Services.Reporsitories.Interfaces
{
    public interface IAppCleanerRepository : IRepositoryBase
    {
        List<AppInfo> GetApps();
    }
}
