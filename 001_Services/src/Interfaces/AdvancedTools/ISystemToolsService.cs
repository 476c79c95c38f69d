/*
 * System actions: remove a file at next boot, get or set a home page, delete a service.
 */
namespace Services.Interfaces.AdvancedTools
{
    public interface ISystemToolsService
    {
        void RemoveFileOnNextBoot(string filePath);

        string GetIEHomePage();

        void SetIEHomePage(string homePage);

        void DeleteService(string serviceName);
    }
}
