/*
 * Runs as a Windows service that reports the machine's network state to one named-pipe client at a
 * time, and asks that client to lock the workstation when a logged-in user's last recorded login
 * is older than the configured interval. OnStart loads settings through Configure, starts a server
 * thread that accepts the client and passes each line it sends to ProcessPipeMessage, and hooks
 * network address changes to AddressChangedCallback. Outgoing text goes through SendMessageToDAM,
 * which writes under writerLock while a client is connected and otherwise queues the text for
 * SendMessageListToDAM to flush on the next connection. The server thread, pipe commands and
 * session events all read or clear clientConnected. OnStop clears serviceRunning before it
 * disposes the pipe, so the server thread's blocked wait or read ends its loop instead of failing.
 */
using System;
using System.ServiceProcess;
using System.Text;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration.Install;
using System.Security.Principal;
using EvlaBex;
using System.Security.AccessControl;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace com.cydalix.directaccessmanager
{
	public class DirectAccessManagerService: ServiceBase
	{
		/// <summary>
		/// Replaced by a fresh instance for every connection; OnStop disposes whichever instance is
		/// current.
		/// </summary>
		private NamedPipeServerStream pipeServer;
		private Thread serverThread;

		/// <summary>
		/// Both wrap the current pipe and are recreated with it, so a send always goes to the
		/// connection that is live at that moment.
		/// </summary>
		private StreamReader reader;
		private StreamWriter writer;
		// The server thread, the queued-message task and the network and session events all write.
		private readonly object writerLock = new object();
		/// <summary>
		/// Built once in OnStart and reused for every pipe instance the server thread creates.
		/// </summary>
		private PipeSecurity ps;

		/// <summary>
		/// Shared across threads: set by the server thread on connect, cleared by a null read, a
		/// ClientDisconnecting command or a session lock, disconnect or logoff.
		/// </summary>
		private bool clientConnected;

		/// <summary>
		/// Holds messages produced while no client is connected; they are sent in arrival order
		/// when the next client connects.
		/// </summary>
		private readonly ConcurrentQueue<string> messageList = new ConcurrentQueue<string>();

		private Logger logger;

		/////////////////////
        // service state
        /////////////////////
        private bool serviceRunning;  // overall service control
		/// <summary>
		/// Empty values turn off the matching check: no domain ping, no internet probe, no NLS
		/// ping.
		/// </summary>
		private string directAccessDomainName;
		private string directAccessInternetUrl;
		private string directAccessNetworkLocationServer;
        private bool directAccessModeEnabled;
        /// <summary>
        /// Minutes; DisplayDirectAccess subtracts it from the current UTC time to get the login
        /// cutoff.
        /// </summary>
        private int directAccessLoginInterval;
        private bool ignoreDomainPrefix;
		private bool ignoreDomainSuffix;
		/// <summary>
		/// Matched against names after FixUsername, so entries must already be lower-case and
		/// stripped the same way to match.
		/// </summary>
		private List<string> trustedUsers;

		private System.ComponentModel.IContainer components = null;

		public DirectAccessManagerService()
		{
			// The constructor needs a logger before settings are loaded; Configure replaces it
			// with one built from fresh settings on each start.
			using (LoginSettings settings = new LoginSettings())
			{
				logger = new Logger(settings);
			}
			logger.LogTrace("DirectAccessManagerService constructor started");
			// Has to be set before the service runs, or OnSessionChange is not called.
			CanHandleSessionChangeEvent = true;
			InitializeComponent();
			logger.LogTrace("DirectAccessManagerService InitializeComponent completed");
		}

		private void Configure()
		{
			using (LoginSettings loginSettings = new LoginSettings())
			{
				logger = new Logger(loginSettings);

				logger.LogTrace("DirectAccessManagerService configuration started");

				// Every mode except Never enables the check, but only AtInterval keeps a non-zero
				// interval. With any other enabled mode the interval is 0, so the cutoff is the
				// current time and any recorded login counts as stale.
				directAccessModeEnabled = loginSettings.DirectAccess != LoginSettings.DirectAccessMode.Never;
				if (loginSettings.DirectAccess == LoginSettings.DirectAccessMode.AtInterval)
				{
					directAccessLoginInterval = loginSettings.DirectAccessInterval;
				}
				else
				{
					directAccessLoginInterval = 0;
				}

				logger.LogTrace("DirectAccessMode enabled: " + directAccessModeEnabled);
				logger.LogTrace("DirectAccess Login Interval: " + directAccessLoginInterval);

				ignoreDomainPrefix = loginSettings.IgnoreDomainPrefix;
				logger.LogTrace("IgnoreDomainPrefix = " + ignoreDomainPrefix);

				ignoreDomainSuffix = loginSettings.IgnoreDomainSuffix;
				logger.LogTrace("IgnoreDomainSuffix = " + ignoreDomainSuffix);

				trustedUsers = loginSettings.TrustedUsers;
                logger.LogTrace("DirectAccessManagerService instance created");

				directAccessDomainName = loginSettings.DirectAccessDomainName;
				directAccessInternetUrl = loginSettings.DirectAccessInternetUrl;
				directAccessNetworkLocationServer = loginSettings.DirectAccessNetworkLocationServer;
			}
		}

		protected override void OnStart(string[] args)
		{
			Configure();

			logger.LogDebug("Starting Direct Access Service");
			ps = new PipeSecurity();
			// Gives the World SID read and write access, so a client running under any account can
			// open the pipe.
			ps.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

			logger.LogTrace("Direct Access Service: pipe enabled");

			// Set before the thread starts because the thread's loops test it.
			serviceRunning = true;

			//Run Server on a seperate thread so it doesn't block the service start
			serverThread = new Thread(ServerThreadMethod);
			serverThread.Start();

			logger.LogTrace("Direct Access Service: thread started");

			NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
			logger.LogTrace("Direct Access Service Started");
		}

		private void ServerThreadMethod()
		{
			do
			{
				// Allows a single instance in message mode with default buffer sizes, so only one
				// client can connect until this instance is disposed at the end of the loop.
				pipeServer = new NamedPipeServerStream("AuthControlDirectAccessPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, ps);

				reader = new StreamReader(pipeServer);
				writer = new StreamWriter(pipeServer);

				logger.LogTrace("Waiting for pipe connection");
				try
				{
					pipeServer.WaitForConnection();
				}
				// OnStop disposed the pipe under the wait.
				catch (Exception) when (!serviceRunning)
				{
					break;
				}

				logger.LogDebug("Pipe Connected");
				clientConnected = true;

				// Flushes messages queued while no client was connected. It runs alongside the
				// read loop, and writerLock serialises its writes with live sends.
				new Task(SendMessageListToDAM).Start();

				do
				{
					Thread.Sleep(100);
					string message;
					try
					{
						message = reader.ReadLine();
					}
					// OnStop disposed the pipe under the read.
					catch (Exception) when (!serviceRunning)
					{
						break;
					}
					// A null line means the client closed its end, which ends the inner loop;
					// empty lines are ignored.
					if (message == null) clientConnected = false;
					else if (String.IsNullOrEmpty(message) == false) ProcessPipeMessage(message);
				} while (clientConnected && serviceRunning);

				logger.LogTrace("Connection Closed");
				// Disposing ends this connection so the outer loop can create a new instance and
				// wait again.
				pipeServer.Dispose();
			} while (serviceRunning);
		}

		protected override void OnStop()
		{
			// Must be cleared before the dispose so the exception filters in ServerThreadMethod
			// treat the resulting failure as shutdown.
			serviceRunning = false;
			pipeServer.Dispose();
		}

		private void SendMessageToDAM(string message)
		{
			logger.LogTrace("SendMessageToDAM message = " + message);
			if (clientConnected)
			{
				// A client that went away breaks the pipe: the message is dropped, and the server
				// thread's next read ends the connection.
				try
				{
					lock (writerLock)
					{
						writer.WriteLine(message);
						writer.Flush();
					}
				}
				catch (InvalidOperationException ex)
				{
					logger.LogDebug(ex.Message);
				}
				catch (IOException ex)
				{
					logger.LogDebug(ex.Message);
				}
			}
			else
			{
				// The disconnect notice matters only to a client that is connected now, so it is
				// never queued for a later one.
				if (!message.Equals("ServiceDisconnecting"))
				{
					logger.LogTrace("adding message to list = " + message);
					messageList.Enqueue(message);
				}
			}
		}

		/// <summary>
		/// Returns null when the queue is empty.
		/// </summary>
		private string GetNextMessage()
		{
			string message;
			if (messageList.TryDequeue(out message))
			{
				logger.LogDebug("Message from list = " + message);
				return message;
			}
			else
			{
				return null;
			}
		}

		private void SendMessageListToDAM()
		{
			logger.LogTrace("SendMessageListToDAM start");
			// Stops early if the client disconnects; anything left stays queued for the next
			// connection.
			while (messageList.IsEmpty == false)
			{
				if (!clientConnected)
				{
					break;
				}

				string message = GetNextMessage();
				if (!String.IsNullOrEmpty(message))
				{
					lock (writerLock)
					{
						writer.WriteLine(message);
						writer.Flush();
					}
				}
			}
			logger.LogTrace("SendMessageListToDAM end");
		}

		/// <summary>
		/// Commands must match exactly; any other text is logged and ignored.
		/// </summary>
		private void ProcessPipeMessage(string message)
		{
			logger.LogDebug("Message from client pipe = " + message);
			if (message == "setDAFlag=true")
			{
				SetDAFlag(true);
			}
			else if (message == "setDAFlag=false")
			{
				SetDAFlag(false);
			}
			else if (message == "ClientDisconnecting")
			{
				logger.LogDebug("ClientDisconnecting");
				clientConnected = false;
			}
			else if (message == "DisplayDirectAccess")
			{
				DisplayDirectAccess();
			}
			else if (message == "CheckNetwork")
			{
				// Reruns the same check that a network address change triggers, so the client gets
				// a fresh status.
				AddressChangedCallback(this, EventArgs.Empty);
			}
		}

		private void SetDAFlag(bool value)
		{
			logger.LogTrace("SetDAFlag");
			try
			{
				// Failures to open or update the settings are logged and do not reach the caller.
				using (LoginSettings settings = new LoginSettings())
				{
					settings.DirectAccessFlag = value;
				}
			}
			catch(Exception Ex)
			{
                logger.LogDebug("Exception setting DA flag: " + Ex);
			}
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			logger.LogDebug("OnSessionChange Reason = " + changeDescription.Reason);
			logger.LogDebug("OnSessionChange sessionID = " + changeDescription.SessionId);

			switch (changeDescription.Reason)
			{
				case SessionChangeReason.SessionLogoff:
					logger.LogTrace("SessionLogoff");
					// On logoff the flag is only cleared, with no notice sent.
					clientConnected = false;
					break;
				case SessionChangeReason.SessionLock:
				case SessionChangeReason.ConsoleDisconnect:
				case SessionChangeReason.RemoteDisconnect:
					logger.LogTrace("SessionLock");
					// The notice is sent before clientConnected is cleared, since a cleared flag
					// would make SendMessageToDAM drop this message.
					SendMessageToDAM("ServiceDisconnecting");
					clientConnected = false;
					break;
			}
			base.OnSessionChange(changeDescription);
		}

		public static string GetLoggerFolder()
		{
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\AuthControlDirectAccessService\\";

			// Creates the folder on first use, so callers can write into it directly.
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}

			return folder;
		}

		private void AddressChangedCallback(object sender, EventArgs e)
		{
			logger.LogDebug("AddressChangedCallback");

			logger.LogDebug("-----------------------Check for direct access-----------------------");

			// Sends exactly one status: NoInternetConnection without internet; OnLAN if the NLS
			// answers a ping; DirectAccessFound if the domain name answers a ping; otherwise
			// DirectAccessNotFound.
			if (CheckInternetAccess())
			{
				logger.LogDebug("Internet connection - True");

				if (CheckNLS())
				{
					// On NLS
					SendMessageToDAM("OnLAN");
					logger.LogDebug("NLS - True");
				}
				else
				{
					logger.LogDebug("NLS - False");

					if (!string.IsNullOrEmpty(directAccessDomainName) && PingAddress(directAccessDomainName))
					{

						SendMessageToDAM("DirectAccessFound");
					}
					else
					{
						// Do not show two-factor - no direct access
						SendMessageToDAM("DirectAccessNotFound");
						logger.LogDebug("Domain connection - False");
					}
				}
			}
			else
			{
				// Show Two-Factor - No Internet Connection
				logger.LogDebug("No internet connection");
				logger.LogTrace("DisplayTwoFactor = true");
				SendMessageToDAM("NoInternetConnection");
			}

			logger.LogDebug("-----------------------End-----------------------");
		}

		private bool CheckInternetAccess()
		{
			logger.LogTrace("CheckInternetAccess");

			if (NetworkInterface.GetIsNetworkAvailable() == false)
			{
				logger.LogTrace("No active Network Adapters");
				return false;
			}

			if (string.IsNullOrEmpty(directAccessInternetUrl))
			{
				// No internet URL configured to check against - consider it untested
				return false;
			}

			try
			{
				using (WebClient client = new WebClient())
				{
					// Only opening the stream counts; nothing is read, and any exception means no
					// internet.
					using (client.OpenRead(directAccessInternetUrl))
					{
						return true;
					}
				}
			}
			catch (Exception er)
			{
				logger.LogTrace("Error connecting to internet: " + er.Message);
				if (er.InnerException != null)
				{
					logger.LogTrace("Inner exception: " + er.InnerException.Message);
				}
				return false;
			}
		}

		private bool CheckNLS()
		{
			logger.LogTrace("CheckNLS");

			Ping p = new Ping();

			if (string.IsNullOrEmpty(directAccessNetworkLocationServer))
			{
				// NLS no configured to check against - consider it always failed
				return false;
			}

			try
			{
				// A missing reply or any status other than Success counts as not reachable.
				PingReply reply = p.Send(directAccessNetworkLocationServer, 5000);
				return (reply != null && reply.Status == IPStatus.Success);
			}
			catch (PingException)
			{
				return false;
			}
		}

		private bool PingAddress(string address)
		{
			logger.LogDebug("Pinging Address");

			Ping p = new Ping();
			try
			{
				// Uses a shorter timeout than CheckNLS: 2 seconds against 5.
				PingReply reply = p.Send(address, 2000);
				return (reply != null && reply.Status == IPStatus.Success);
			}
			catch (PingException)
			{
				return false;
			}
		}

		private List<string> GetLoggedInUsers()
		{
			logger.LogTrace("Checking logged in users");
			// Instances with a null UserName are skipped, and trusted users are left out of the
			// result.
			ManagementObjectSearcher computerSystem = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
			ManagementObjectCollection computerSystemInstances = computerSystem.Get();
			List<string> users = new List<string>(computerSystemInstances.Count);
			foreach (ManagementBaseObject mo in computerSystemInstances)
			{
				string userName = FixUsername(mo["UserName"] as string);
				if (userName != null)
				{
					logger.LogTrace("User \"" + userName + "\" is logged in");
					if (IsTrusted(userName))
					{
						logger.LogTrace("User is trusted - ignoring");
					}
					else
					{
						users.Add(userName);
					}
				}
			}
			computerSystemInstances.Dispose();
			computerSystem.Dispose();
			return users;
		}

		private string FixUsername(string username)
		{
			if (username == null)
			{
				logger.LogTrace("FixUsername: null");
				return null;
			}

			logger.LogTrace("FixUsername: " + username);

			// The prefix rule takes precedence: with both flags set, "DOMAIN\User@x" loses only
			// "DOMAIN\" and becomes "user@x". "User@domain" with only the suffix flag becomes
			// "user".
			if (ignoreDomainPrefix && username.Contains("\\"))
			{
				username = username.Substring(username.LastIndexOf('\\') + 1);
				logger.LogTrace("FixUsername: prefix removed: " + username);
			}
			else if (ignoreDomainSuffix && username.Contains("@"))
			{
				username = username.Substring(0, username.IndexOf('@'));
				logger.LogTrace("FixUsername: suffix removed: " + username);
			}

			username = username.ToLowerInvariant();

			logger.LogTrace("FixUsername: returning name " + username);
			return username;
		}

		private bool IsTrusted(string username)
		{
			return username != null && trustedUsers.Contains(username);
		}


		private static string GetFilenameForUsername(string username)
		{
			StringBuilder cleaner = new StringBuilder(username);
			cleaner.Replace("\"", "_s");
			cleaner.Replace("\\", "_b");
			cleaner.Replace("/", "_f");
			cleaner.Replace(":", "_c");
			cleaner.Replace("*", "_a");
			cleaner.Replace("?", "_q");
			cleaner.Replace("<", "_l");
			cleaner.Replace(">", "_g");
			cleaner.Replace("|", "_p");
			cleaner.Replace("_", "_u");
			return cleaner.ToString();
		}

		private StringBuilder GetCacheFolder()
		{
			// Each nested level is created in turn; CreateDirectory does nothing if it already
			// exists. The builder is returned so the caller can append the file name.
			StringBuilder builder = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
			builder.Append("\\Swivel Secure");
			Directory.CreateDirectory(builder.ToString());
			builder.Append("\\Credential Provider");
			Directory.CreateDirectory(builder.ToString());
			builder.Append("\\DirectAccess");
			Directory.CreateDirectory(builder.ToString());
			logger.LogDebug("Created cache folder: " + builder);
			return builder;
		}

		private string CacheFileForUser(string username)
		{
			StringBuilder folder = GetCacheFolder();
			string filename = GetFilenameForUsername(username);
			folder.Append("\\");
			folder.Append(filename);
			folder.Append(".cache");
			string f = folder.ToString();
			logger.LogDebug("Cache file for " + username + " is " + f);
			return f;
		}

		private DateTime LastLogin(string username)
		{
			string cacheFile = CacheFileForUser(username);
			// A user with no cache file gets DateTime.MinValue, which is earlier than any cutoff,
			// so that user counts as needing re-authentication.
			if (File.Exists(cacheFile) == false)
				return DateTime.MinValue;

			using (Stream stream = new FileStream(cacheFile, FileMode.Open))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					// The first 8 bytes are read as seconds since 1970-01-01; for example 3600
					// gives 1970-01-01 01:00.
					long javaTime = reader.ReadInt64();
					return new DateTime(1970, 1, 1).AddSeconds(javaTime);
				}
			}
		}

		private void DisplayDirectAccess()
		{
			if (!directAccessModeEnabled)
			{
				logger.LogTrace("Direct Access Mode not enabled");
				return;
			}

			logger.LogTrace("Direct Access Mode active: checking users...");
			List<string> loggedInUsers = GetLoggedInUsers();
			bool shouldDisplay = false;
			// With a 30-minute interval at 12:00 UTC, the cutoff is 11:30, and a user whose last
			// login was at 11:00 triggers the lock.
			DateTime loginCutoffTime = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(directAccessLoginInterval));
			logger.LogDebug("Login cutoff time is " + loginCutoffTime);

			foreach (string loggedInUser in loggedInUsers)
			{
				DateTime lastLogin = LastLogin(loggedInUser);
				logger.LogTrace(string.Format("Last login time for \"{0}\" was {1}", loggedInUser, lastLogin));
				// The first stale user decides the result, so later users are not checked.
				if (lastLogin < loginCutoffTime)
				{
					logger.LogDebug("Locking workstation because of user \"" + loggedInUser + "\"");
					shouldDisplay = true;
					break;
				}
				else
				{
					logger.LogTrace("User \"" + loggedInUser + "\" does not require re-authentication");
				}
			}

			if (shouldDisplay)
			{
				// The flag is set before the lock request is sent; if no client is connected, the
				// request waits in the queue.
				SetDAFlag(true);
				SendMessageToDAM("LockWorkStation");
			}
		}

		#region Component Designer generated code

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceName = "AuthControlDirectAccess";
		}
		#endregion
	}

	static class Program
	{
		/// <summary>
		/// ServiceBase.Run blocks until the service stops and needs to be started by the service
		/// control manager.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun = new ServiceBase[] { new DirectAccessManagerService() };
			ServiceBase.Run(ServicesToRun);
		}
	}
}
