/*
 * Registers the ElnoBex Windows service when Program calls InstallHelper. RunInstaller(true) lets
 * the install tool find this class, and its two installers set the process account and the service
 * entry.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CompanionService
{
    /// <summary>
    /// Without this attribute InstallHelper would not run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName here must equal ElnoBex.ServiceName, which Program uses to start, stop and
        /// find the service. The service runs as LocalService and starts automatically.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Unified access to VeldaNix devices";
            this.serviceInstaller1.DisplayName = "VeldaNix Companion Service";
            this.serviceInstaller1.ServiceName = "ElnoBex";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
