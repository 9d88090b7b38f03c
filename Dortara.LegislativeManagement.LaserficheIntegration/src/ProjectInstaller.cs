/*
 * RunInstaller(true) lets installation tools find this installer. Its constructor calls the
 * generated InitializeComponent, which adds a process installer and a service installer to
 * Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Dortara.LegislativeManagement.LaserficheIntegration
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            // Registers the service under Dortara.LaserficheIntegration with automatic start.
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
