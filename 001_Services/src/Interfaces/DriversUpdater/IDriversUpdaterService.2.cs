/*
 * Declares an asynchronous query that returns the drivers as DriverItem values.
 */
using Services.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services.Interfaces.DriversUpdater
{
    public interface IDriversUpdaterService
    {
        Task<IEnumerable<DriverItem>> GetDriversAsync();
    }
}
