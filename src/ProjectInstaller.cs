/*
 * Registers the service with installer tools so that it runs under the LocalSystem account and
 * starts automatically when the machine boots.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace IntegrateVisionMitetoService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here must equal the name that the service class sets for itself, or
        /// the installed entry will not match the running service.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Username = null;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.AfterInstall += new InstallEventHandler(serviceProcessInstaller_AfterInstall);

            serviceInstaller.Description = "Mivabex Vision Miteto Integration tool";
            serviceInstaller.DisplayName = "Mivabex Integrate :: Vision Miteto";
            serviceInstaller.ServiceName = "IntegrateVisionMitetoService";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.AfterInstall += new InstallEventHandler(serviceInstaller_AfterInstall);

            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller });
        }
    }
}
