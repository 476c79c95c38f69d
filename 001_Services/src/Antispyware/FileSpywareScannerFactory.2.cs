/*
 * Builds a FileSpywareScanner for each settings object and gives every scanner the one definition
 * repository the factory was built with. The scanners therefore share that repository, but each
 * has its own progress state and observers.
 */
using Services.Interfaces.Antispyware;
using Services.Models.Antispyware;
using Services.Reporsitories.Interfaces;

namespace Services.Antispyware
{
    internal class FileSpywareScannerFactory : IFileSpywareScannerFactory
    {
        private readonly IFileSpywareDefinitionRepository _repository;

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
