namespace com.cydalix.directaccessmanager
{
	partial class ProjectInstaller
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Windows Form Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.daServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.daServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// daServiceProcessInstaller
			// 
			this.daServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.daServiceProcessInstaller.Password = null;
			this.daServiceProcessInstaller.Username = null;
			// 
			// daServiceInstaller
			// 
			this.daServiceInstaller.Description = "Manages Credential Provider based on Direct Access Status";
			this.daServiceInstaller.DisplayName = "AuthControl Direct Access Manager Service";
			this.daServiceInstaller.ServiceName = "AuthControlDirectAccess";
			this.daServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.daServiceProcessInstaller,
            this.daServiceInstaller});

		}

		#endregion
	}
}
