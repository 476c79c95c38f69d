/*
 * Declares system tweaks: removing a file at next boot, reading and setting the IE home page, and
 * deleting a service by name.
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
