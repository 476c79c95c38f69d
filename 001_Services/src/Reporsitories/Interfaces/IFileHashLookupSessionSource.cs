/*
 * Opens a disposable hash lookup session for spyware definition lookups.
 */
namespace Services.Reporsitories.Interfaces
{
    public interface IFileHashLookupSessionSource
    {
        IFileHashLookupSession BeginLookupSession();
    }
}
