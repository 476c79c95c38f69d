/*
 * Installer found by installation tools through RunInstaller(true): it registers the
 * FennoLinUninstaller Windows service to run under the LocalSystem account and starts the service
 * as soon as installation finishes.
 */
using System.ServiceProcess;

namespace SydeFen
{
    using System.ComponentModel;
    using System.Configuration.Install;

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Its ServiceName is the name the service is registered under and the name
        /// ProjectInstaller_AfterInstall uses to find and start it.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller serviceInstaller2;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller2 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller2
            // 
            this.serviceInstaller2.ServiceName = "FennoLinUninstaller";
            this.serviceInstaller2.DisplayName = "FennoLin Uninstaller Service";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller2});

            AfterInstall += ProjectInstaller_AfterInstall;
        }

        /// <summary>
        /// Starts the freshly installed service so that it runs without a reboot or a manual start;
        /// if the service cannot be started, Start throws.
        /// </summary>
        private void ProjectInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // Disposing the controller only releases its handle, and the started service keeps
            // running.
            using (ServiceController s = new ServiceController(serviceInstaller2.ServiceName))
            {
                s.Start();
            }
        }

        #endregion
    }
}
