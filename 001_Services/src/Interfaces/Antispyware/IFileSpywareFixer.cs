/*
 * Fixes one detected spyware file asynchronously and reports success as a bool.
 */
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareFixer
    {
        Task<bool> FixAsync(FileSpywareErrorItem spyware);
    }
}
