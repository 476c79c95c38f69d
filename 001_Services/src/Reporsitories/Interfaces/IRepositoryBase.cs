/*
 * Shared versioning: read the stored version, or set a new one with success reported as a bool.
 */
namespace Services.Reporsitories.Interfaces
{
    public interface IRepositoryBase
    {
        int GetVersion();

        bool UpdateVersion(int newVersion);
    }
}
