/*
 * Declares an asynchronous fix for one file spyware item that returns a success flag.
 */
namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareFixer
    {
        System.Threading.Tasks.Task<bool> FixAsync(Services.Models.FileSpywareErrorItem spyware);
    }
}
