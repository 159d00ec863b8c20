#pragma warning disable 1591

namespace NsdWatchdog {
    partial class ProjectInstaller {
		private System.ComponentModel.IContainer components = null;
			
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Komponenten-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
            this.NsdWatchdogServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.NsdWatchdogServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // NsdWatchdogServiceProcessInstaller
            //
            this.NsdWatchdogServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.NsdWatchdogServiceProcessInstaller.Password = null;
            this.NsdWatchdogServiceProcessInstaller.Username = null;
            // 
            // NsdWatchdogServiceProcessInstaller
            // 
            this.NsdWatchdogServiceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ArchiWatchServiceProcessInstaller_AfterInstall);
            // 
            // NsdWatchdogServiceInstaller
            // 
            this.NsdWatchdogServiceInstaller.Description = "Monitors the status of the P5 server";
            this.NsdWatchdogServiceInstaller.DisplayName = "P5 Watchdog";
            this.NsdWatchdogServiceInstaller.ServiceName = "P5 Watchdog";
            this.NsdWatchdogServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ArchiWatchInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.NsdWatchdogServiceProcessInstaller,
            this.NsdWatchdogServiceInstaller});
        }
		#endregion

		private System.ServiceProcess.ServiceProcessInstaller NsdWatchdogServiceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller NsdWatchdogServiceInstaller;


    }
}
#pragma warning restore
