/*
 * Lists DriverItem values asynchronously for the drivers updater.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces.DriversUpdater
{
    public interface IDriversUpdaterService
    {
        Task<IEnumerable<DriverItem>> GetDriversAsync();
    }
}
