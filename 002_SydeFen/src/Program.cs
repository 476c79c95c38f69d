/*
 * Entry point that hands one FennoLinUninstaller service to the Windows service control manager;
 * ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace SydeFen
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new FennoLinUninstaller()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
