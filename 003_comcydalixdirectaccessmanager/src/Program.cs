using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace com.cydalix.directaccessmanager
{
    class Program
    {
        static DAMClient damClient;
        static EvlaBex.Logger logger;
        static HandlerRoutine _handler;

        [Flags]
        public enum ProcessAccessRights
        {
            PROCESS_CREATE_PROCESS = 0x000080,
            PROCESS_CREATE_THREAD = 0x000002,
            PROCESS_DUP_HANDLE = 0x000040,
            PROCESS_QUERY_INFORMATION = 0x000400,
            PROCESS_QUERY_LIMITED_INFORMATION = 0x001000,
            PROCESS_SET_INFORMATION = 0x000200,
            PROCESS_SET_QUOTA = 0x000100,
            PROCESS_SUSPEND_RESUME = 0x000800,
            PROCESS_TERMINATE = 0x000001,
            PROCESS_VM_OPERATION = 0x00008,
            PROCESS_VM_READ = 0x000010,
            PROCESS_VM_WRITE = 0x000020,
            DELETE = 0x010000,
            READ_CONTROL = 0x020000,
            SYNCHRONIZE = 0x100000,
            WRITE_DAC = 0x040000,
            WRITE_OWNER = 0x080000,
            STANDARD_RIGHTS_REQUIRED = 0x0f0000,
            /// <summary>
            /// This works out to 0x0F0000 | 0x100000 | 0xFFF = 0x1F0FFF, which covers every
            /// specific and standard process right.
            /// </summary>
            PROCESS_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0xFFF
        }

        const int DACL_SECURITY_INFORMATION = 0x00000004;
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Boolean GetKernelObjectSecurity(
            IntPtr handle,
            Int32 securityInformation,
            [Out] Byte[] pSecurityDescriptor,
            UInt32 nLength,
            out UInt32 lpnLengthNeeded);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetKernelObjectSecurity(
            IntPtr handle,
            int securityInformation,
            [In] byte[] pSecurityDescriptor);
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();
        static void Main()
        {
            // The DACL is changed before the single-instance check, so a duplicate launch also
            // changes its own process before exiting.
            UserTamperProtection(); //this function sets it up so users can't take actions on this process
            bool createdNew;
            // A name without a Global\ prefix lands in the session-local namespace, so each
            // logged-on session can run one instance.
            Mutex mutex = new Mutex(true, "AuthControlDirectAccessManager", out createdNew);

            if (!createdNew)
            {
                //if the mutex exists exit as we already have an instance of this program running. 
                return;
            }
            // Some biolerplate to react to close/kill.
            _handler += new HandlerRoutine(ConsoleCtrlCheck); 
            SetConsoleCtrlHandler(_handler, true);
            // The settings are only needed while the logger is being built, and they are disposed
            // right after.
            using (var settings = new EvlaBex.LoginSettings())
            {
                logger = new EvlaBex.Logger(settings);
            }
            damClient = new DAMClient(logger);
            while (true)
            {
                //keep the thread alive. 5000 seconds is almost 1.5 hours. 
                System.Threading.Thread.Sleep(5000000);
                // Holds the mutex for as long as the program runs.
                GC.KeepAlive(mutex);
            }
        }
     
        /// <summary>
        /// This uses the usual two-call pattern. The first call, with a zero-length buffer, fails
        /// but reports the size needed. The second call fills a buffer of exactly that size.
        /// </summary>
        public static RawSecurityDescriptor GetProcessSecurityDescriptor(IntPtr processHandle)
        {
            var dacl = new byte[0];
            UInt32 lengthNeeded;
            GetKernelObjectSecurity(processHandle, DACL_SECURITY_INFORMATION, dacl, 0, out lengthNeeded); //grab and supply size
            // 32767 bytes is used as the upper limit for a plausible descriptor.
            if (lengthNeeded > short.MaxValue)
                throw new Win32Exception(); //It's a long, but no way it's actually legal to be that big
            else
                if (!GetKernelObjectSecurity(processHandle, DACL_SECURITY_INFORMATION, dacl = new Byte[lengthNeeded], lengthNeeded, out lengthNeeded))
                throw new Win32Exception();
            return new RawSecurityDescriptor(dacl, 0);
        }



        public static void SetProcessSecurityDescriptor(IntPtr processHandle, RawSecurityDescriptor dacl)
        {
            var rawdacl = new Byte[dacl.BinaryLength];
            dacl.GetBinaryForm(rawdacl, 0);
            if (!SetKernelObjectSecurity(processHandle, DACL_SECURITY_INFORMATION, rawdacl))
                throw new Win32Exception();
        }

        private static void UserTamperProtection()
        {
            IntPtr processHandle = GetCurrentProcess();
            // GetCurrentProcess returns a pseudo-handle that already has full access to this
            // process, so reading and writing its DACL does not depend on the DACL itself.
            RawSecurityDescriptor dacl = GetProcessSecurityDescriptor(processHandle);

            /* Create and prepend a deny entry for everyone */
            dacl.DiscretionaryAcl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessDenied, (int)ProcessAccessRights.PROCESS_ALL_ACCESS, new SecurityIdentifier(WellKnownSidType.WorldSid, null), false, null));

            // The ACE is inserted at index 0 so the deny entry for Everyone is evaluated before
            // any allow entries. Other processes opening this one are then refused every process
            // right.
            SetProcessSecurityDescriptor(processHandle, dacl);
        }

        #region CtrlCHandler

        /// <summary>
        /// Returning true marks the event as handled. For close, logoff and shutdown, the system
        /// still ends the process after the handler returns, so ClosePipe is the last chance to
        /// send the goodbye.
        /// </summary>
        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            // The handler is set before the logger and the client are made: until then there is
            // no pipe to close.
            if (damClient == null) return true;
            logger.LogTrace("ConsoleCtrlCheck");
            switch (ctrlType)
            {
                case CtrlTypes.CTRL_C_EVENT:
                    logger.LogDebug("CTRL+C received!");
                    damClient.ClosePipe();
                    break;

                case CtrlTypes.CTRL_BREAK_EVENT:
                    logger.LogDebug("CTRL+BREAK received!");
                    damClient.ClosePipe();
                    break;

                case CtrlTypes.CTRL_CLOSE_EVENT:
                    logger.LogDebug("Program being closed!");
                    damClient.ClosePipe();
                    break;

                case CtrlTypes.CTRL_LOGOFF_EVENT:
                case CtrlTypes.CTRL_SHUTDOWN_EVENT:
                    logger.LogDebug("User is logging off!");
                    damClient.ClosePipe();
                    break;

            }
            return true;
        }

        #endregion

        public static string GetLoggerFolder()
        {
            string directoryPath =
                System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) +
                @"\AuthControlDirectAccessClient\";
            // The folder is created on first use, so callers can always write to the returned
            // path, which ends with a backslash.
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);
            return directoryPath;
        }
        #region Standard Ctr+C unmanaged console boilerplate.

        /// <summary>
        ///  Handling Close and Ctrl+C events.
        ///  Odd windows boilerplate stuff.
        /// </summary>

        // A delegate type to be used as the handler routine
        // for SetConsoleCtrlHandler.
        public delegate bool HandlerRoutine(CtrlTypes ctrlType);

        // An enumerated type for the control messages
        // sent to the handler routine.
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            /// <summary>
            /// Values 3 and 4 are not defined here, so logoff is set explicitly to 5 and shutdown
            /// follows as 6, matching the values Windows passes.
            /// </summary>
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }
        [DllImport("Kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine handler, bool add);
        #endregion
    }
}
