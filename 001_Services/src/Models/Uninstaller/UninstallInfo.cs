/*
 * Holds an uninstaller's executable path and its command-line parameters.
 */
namespace Services.Models.Uninstaller
{
    public class UninstallInfo
    {
        public string UninstallExePath { get; set; }
        public string UninstallParams { get; set; }
    }
}
