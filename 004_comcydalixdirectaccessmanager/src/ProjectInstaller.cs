using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace com.cydalix.directaccessmanager
{
	[RunInstaller(true)]
	public partial class ProjectInstaller: Installer
	{
		private ServiceProcessInstaller daServiceProcessInstaller;
		private ServiceInstaller daServiceInstaller;

		/// <summary>
		/// Installs the service to run as LocalSystem with automatic start. ServiceName must match
		/// the name set in DirectAccessManagerService.
		/// </summary>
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
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
