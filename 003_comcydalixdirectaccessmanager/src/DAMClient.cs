using EvlaBex;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace com.cydalix.directaccessmanager
{
    /// <summary>
    /// Each instance serves one user session. It talks to the local service over one named pipe and
    /// keeps only a one-shot flag for the two-factor prompt.
    /// </summary>
    public class DAMClient
    {
        bool displayTwoFactor = true;
        Thread clientThread;
        bool abortClientThread = false;
        NamedPipeClientStream pipeClient;
        StreamReader reader;
        StreamWriter writer;
        bool pipeConnectedToService = false;
        readonly Logger logger;

        /// <summary> Locks the workstation's display. Locking a workstation protects it from unauthorized use.The display can be locked by the current user of the workstation or any other user, but a process cannot lock every user out of a workstation. 
        /// </summary> <remarks> The LockWorkStation function can fail when called from a process running under a secondary logon service account. To avoid this issue, call LockWorkStation from a process running under the currently logged in user context. </remarks>
        [DllImport("user32.dll")]
        public static extern void LockWorkStation();

        public DAMClient(Logger loggerIn)
        {
            logger = loggerIn;
            // The handler is registered before the first pipe opens, so an unlock that comes
            // during start-up can still trigger a reconnect. The static event keeps this instance
            // reachable.
            Microsoft.Win32.SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(this.SystemEventsSessionSwitch);
            OpenPipe();
        }

        private void ClientThreadMethod()
        {
            logger.LogDebug("connecting to service for user = " + WindowsIdentity.GetCurrent().Name);
            // This guard stops a second thread from calling Connect on a client that is already
            // connected.
            if (!pipeConnectedToService)
            {
                //Wait for connection.This is a blocking call.
                pipeClient.Connect();
                //Connected to service
                pipeConnectedToService = true;
                logger.LogTrace("connected at " + DateTime.Now.ToString("s"));
                // The hello messages are sent on a separate task so that this thread can go
                // straight into the read loop and catch the service's reply to CheckNetwork.
                Task checkConnection = new Task(SendConnectionMessagesToService);
                checkConnection.Start();
                logger.LogDebug("message loop starting");
                //Start message loop
                do
                {
                    // ReadLine blocks on its own. The 100 ms pause only spaces out the loop once a
                    // line has arrived.
                    Thread.Sleep(100);
                    // ReadLine returns null at end of stream. Empty lines are skipped, and the loop
                    // then checks abortClientThread.
                    String messageFromService;
                    try
                    {
                        messageFromService = reader.ReadLine();
                    }
                    // A read that fails because ClosePipe disposed the stream ends the loop.
                    catch (Exception) when (abortClientThread)
                    {
                        break;
                    }
                    // A broken pipe is an end of stream too.
                    catch (IOException)
                    {
                        messageFromService = null;
                    }
                    // At the end of the stream the service went away without a word: the pipe is
                    // closed as on ServiceDisconnecting, so that an unlock opens a new one.
                    if (messageFromService == null && !abortClientThread)
                        ClosePipe();
                    else if (!String.IsNullOrEmpty(messageFromService))
                        //process message from service.
                        ProcessPipeMessage(messageFromService);
                }
                while (!abortClientThread); //Keep Looping until told to stop

            }
            else
                logger.LogDebug("Pipe already connected.");
            logger.LogTrace("message loop end");
        }

        /// <summary>
        /// Writes are dropped, not queued, while pipeConnectedToService is false.
        /// InvalidOperationException and IOException are only logged, so a write to a closed or
        /// broken pipe never reaches the caller. Any other exception is rethrown.
        /// </summary>
        private void SendMessageToService(string value)
        {
            try
            {
                logger.LogTrace("SendMessageToService = " + value);
                if (pipeConnectedToService)
                {
                    writer.WriteLine(value);
                    writer.Flush();
                    logger.LogTrace("Message sent through pipe: " + value);
                }
                else
                    logger.LogTrace("Pipe Not Connected - message = " + value);
            }
            catch (InvalidOperationException ioex) {
                logger.LogDebug(ioex.Message);
            }
            catch (IOException ioex)
            {
                logger.LogDebug(ioex.Message);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// The order matters. The service's flag is first set to off-LAN, and only then is the
        /// network check asked for, so a later reply can overwrite that default.
        /// </summary>
        private void SendConnectionMessagesToService()
        {
            logger.LogTrace("SendConnectionMessagesToService");
            //first set up our connection flag for use by the server
            //is assumed we are not on lan to start because we have no idea what our ip is
            SetDAFlag(false);
            //check and see if we are on lan 
            SendMessageToService("CheckNetwork");
            logger.LogTrace("SendConnectionMessagesToService end");
        }

        private void SetDAFlag(bool value)
        {
            logger.LogTrace("SetDAFlag");
            if (value)
                SendMessageToService("setDAFlag=true");
            else
                SendMessageToService("setDAFlag=false");
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any unknown message is ignored without a log entry
        /// beyond the trace above.
        /// </summary>
        private void ProcessPipeMessage(String message)
        {
            logger.LogTrace("ProcessPipeMessage message =" + message);
            switch (message)
            {
                case "OnLAN":
                    OnLAN();
                    break;
                case "DirectAccessFound":   
                    DirectAccessFound();
                    break;
                case "DirectAccessNotFound": 
                    DirectAccessNotFound();
                    break;
                case "LockWorkStation":
                    logger.LogDebug("LockWorkStation");
                    // The pipe is closed before locking so that pipeConnectedToService is false by
                    // the time the unlock event fires. That lets SystemEventsSessionSwitch open a
                    // fresh pipe.
                    ClosePipe();
                    LockWorkStation();
                    break;
                case "ServiceDisconnecting": //DirectAccess Sent from service -> client is disconnecting because the server no longer wants to communcate
                    logger.LogDebug("ServiceDisconnecting at " + DateTime.Now.ToString("s"));
                    ClosePipe();
                    break;
            }//switch
            
        }

        //direct access was got on the lan so no need to challenge 
        private void OnLAN()
        {
            displayTwoFactor = true;
        }

        //da was found but wasn't got on the lan, two factor screen needed
        private void DirectAccessFound()
        {
            logger.LogDebug("DirectAccessFound");
            // The prompt is requested at most once until OnLAN or DirectAccessNotFound sets the
            // flag back to true.
            if (displayTwoFactor)
            {
                logger.LogTrace("DisplayTwoFactor");
                SendMessageToService("DisplayDirectAccess");
                //only display it once - needed to keep the user from being constantly bugged by the display on lock/unlock
                //would cause the windows to shut. 
                displayTwoFactor = false;
            }
            else
                logger.LogTrace("DisplayTwoFactor is false, User already authenticated with DA");
        }

        private void DirectAccessNotFound()
        {
            logger.LogDebug("DirectAccessNotFound");
            //if da isn't found directaccess is off
            //set the display flag to true so that if the user ever comes into the network after losing connection we get it
            displayTwoFactor = true;
            //if that's all they have to do - they are connected to the AC network, they will appear on lan and that will connect them in. 
            //challenge isn't needed.
        }

        private void SystemEventsSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            logger.LogTrace("SystemEventsSessionSwitch = " + e.Reason);
            switch (e.Reason)
            {
                // Only these three reasons reconnect. Lock and disconnect are ignored here,
                // because closing the pipe is driven by the service's messages.
                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                case Microsoft.Win32.SessionSwitchReason.RemoteConnect:
                case Microsoft.Win32.SessionSwitchReason.ConsoleConnect:
                    logger.LogDebug("Computer unlocked for = " + WindowsIdentity.GetCurrent().Name);
                    // A thread that is still alive is waiting in Connect, or has not yet ended its
                    // loop: it keeps the pipe.
                    if (!pipeConnectedToService && (clientThread == null || !clientThread.IsAlive))
                        OpenPipe();
                    else
                        logger.LogDebug("not opening new pipe");
                    break;
            }
        }
        /// <summary>
        /// Opens the pipe method. 
        /// Every account that logs into a desktop or RDP remote desktop session gets its own instance of this class
        /// and starts the pipe client that will connect to the service. 
        /// 
        /// When they locked only their two factor dialog will come up. 
        /// </summary>
        private void OpenPipe()
        {
            logger.LogDebug("Opening Pipe for user = " + WindowsIdentity.GetCurrent().Name);

            // A disposed NamedPipeClientStream cannot reconnect, so every open builds a new
            // stream, reader, writer and thread, replacing the old ones.
            clientThread = new Thread(ClientThreadMethod);
            // This is reset before the thread starts, or a previous ClosePipe would end the new
            // loop after its first read.
            abortClientThread = false;
            pipeClient = new NamedPipeClientStream(".", "AuthControlDirectAccessPipe", PipeDirection.InOut, PipeOptions.Asynchronous);  //"." is NamedPipeClientStream constructor for local service pipe to this pc
            reader = new StreamReader(pipeClient);
            writer = new StreamWriter(pipeClient);
            clientThread.Start();
        }

        public void ClosePipe()
        {
            logger.LogDebug("closing connection for user = " + WindowsIdentity.GetCurrent().Name);
            // The goodbye must be sent while the flag is still true. SendMessageToService drops
            // the message once the flag is false.
            SendMessageToService("ClientDisconnecting");
            pipeConnectedToService = false;
            abortClientThread = true;
            // Disposing the stream ends the pending read, or makes it fail. The loop then sees
            // abortClientThread and exits.
            pipeClient.Dispose();
        }
    }
}
