/*
 * Installer found by installation tools through RunInstaller(true). Its designer part registers
 * the service as an automatically started LocalSystem service.
 */
#pragma warning disable 1591

using System.ComponentModel;
using System.Configuration.Install;
namespace NsdWatchdog {
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }

        private void ArchiWatchServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e) {

        }
    }
}
#pragma warning restore
