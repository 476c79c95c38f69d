/*
 * Declares the version number shared by repositories, with an update that reports success.
 */
namespace Services.Reporsitories.Interfaces
{
    public interface IRepositoryBase
    {
        int GetVersion();

        bool UpdateVersion(int newVersion);
    }
}
