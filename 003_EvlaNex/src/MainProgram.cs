using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Services.Definitions;
using Services.Utils;

namespace EvlaNex
{
    /// <summary>
    /// Hands a popup's choice to the main application (FennoLin.exe beside the popup program) with
    /// its switch, then ends the popup, as the uninstall popup does.
    /// </summary>
    internal static class MainProgram
    {
        public static void StartAndShutdown(string arguments)
        {
            try
            {
                Process.Start(new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), arguments));
            }
            catch (Win32Exception)
            {
                //This means that privilege could not be elevated
            }

            Application.Current.Shutdown();
        }
    }
}
