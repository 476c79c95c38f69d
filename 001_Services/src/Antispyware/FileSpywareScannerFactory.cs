/*
 * Builds a new FileSpywareScanner for each set of settings, all of them sharing the one repository
 * given to the factory. Because a scanner keeps per-run state in its fields, each Create gives a
 * run its own copy of that state.
 */
using Services.Interfaces.Antispyware;
using Services.Models.Antispyware;
using Services.Reporsitories.Interfaces;

namespace Services.Antispyware
{
    /// <summary>
    /// Creating a new scanner with the injected repository and settings
    /// </summary>
    /// <seealso cref="Services.Interfaces.Antispyware.IFileSpywareScannerFactory" />
    class FileSpywareScannerFactory : IFileSpywareScannerFactory
    {
        readonly IFileSpywareDefinitionRepository _repository;

        public FileSpywareScannerFactory(IFileSpywareDefinitionRepository repository)
        {
            _repository = repository;
        }
        public IFileSpywareScanner Create(FileSpywareScanSettings settings)
        {
            return new FileSpywareScanner(_repository, settings);
        }
    }
}
