/*
 * Groups cleanable errors into Windows, Explorer, browser and application file categories.
 */
namespace Services.Utils
{
    public enum ErrorTypeCategory
    {
        WindowsFiles,
        WindowsExplorerFiles,
        BrowserFiles,
        ApplicationFiles
    }
}
