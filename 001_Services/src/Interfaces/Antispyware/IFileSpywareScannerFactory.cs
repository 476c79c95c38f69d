/*
 * Builds a file spyware scanner configured by the given scan settings.
 */
using Services.Models.Antispyware;

namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareScannerFactory
    {
        IFileSpywareScanner Create(FileSpywareScanSettings settings);
    }
}
