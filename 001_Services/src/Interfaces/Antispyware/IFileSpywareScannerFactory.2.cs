/*
 * Declares a factory that builds a file spyware scanner from scan settings.
 */
using Services.Models.Antispyware;

namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareScannerFactory
    {
        IFileSpywareScanner Create(FileSpywareScanSettings settings);
    }
}
