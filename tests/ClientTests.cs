/*
 * Drives the DirectAccess manager client against a named pipe server that the test owns. Each test
 * starts the client, accepts its connection and checks its two opening lines. It then sends
 * service messages and reads the client's replies line by line. One test runs the real program
 * under mono with preloaded native stubs and signals it. The others create DAMClient in-process,
 * redirecting standard error or invoking the session-switch handler by reflection. Every wait is
 * bounded by Patience, so a silent client fails the test instead of hanging it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using com.cydalix.directaccessmanager;
using EvlaBex;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The test's own byte-mode pipe server plays the DirectAccess service's side.
    /// </summary>
    public class ClientTests : RegistryTest
    {
        /// <summary>
        /// Upper bound for each connection wait, line read and polling loop below.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Created with each test instance, before the client starts. Only one instance of the pipe
        /// name is allowed, so a replacement server can be made only after this one is disposed.
        /// </summary>
        private NamedPipeServerStream server = NewServer();
        private StreamReader reader;
        private StreamWriter writer;

        /// <summary>
        /// These libc calls need a Unix-like host. kill signals the child process, and dup and dup2
        /// swap file descriptor 2 to capture standard error.
        /// </summary>
        [DllImport("libc")]
        private static extern int kill(int pid, int signal);
        [DllImport("libc")]
        private static extern int dup(int fd);
        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        private static NamedPipeServerStream NewServer()
        {
            return new NamedPipeServerStream("AuthControlDirectAccessPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        public override void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Must be called after the client is started. AutoFlush makes each Send reach the client
        /// at once. The two asserted lines are what the client must send before any service
        /// message.
        /// </summary>
        private void AcceptAnnouncedClient()
        {
            Assert.True(server.WaitForConnectionAsync().Wait(Patience), "the client did not connect");
            reader = new StreamReader(server);
            writer = new StreamWriter(server) { AutoFlush = true };
            Assert.Equal("setDAFlag=false", Read());
            Assert.Equal("CheckNetwork", Read());
        }

        /// <summary>The client's next line; null once it has closed its pipe.</summary>
        private string Read()
        {
            // Wait returns false on timeout without cancelling the read, so the assertion fails
            // the test rather than blocking it.
            var line = reader.ReadLineAsync();
            Assert.True(line.Wait(Patience), "the client said nothing");
            return line.Result;
        }

        private void Send(params string[] messages)
        {
            // Each message goes out as its own newline-terminated line.
            foreach (var message in messages) writer.WriteLine(message);
        }

        /// <summary>Joined as Program joins it: a Logger from LoginSettings.</summary>
        private DAMClient StartClient()
        {
            Logger logger;
            using (var settings = new LoginSettings())
            {
                logger = new Logger(settings);
            }
            return new DAMClient(logger);
        }

        /// <summary>Mono raises no SessionSwitch: the client's handler is called as Windows would call it.</summary>
        private static void Unlock(DAMClient client)
        {
            // The private handler is found by name, so renaming SystemEventsSessionSwitch makes
            // GetMethod return null and the Invoke call throw. The sender is passed as null.
            typeof(DAMClient).GetMethod("SystemEventsSessionSwitch", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(client, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock) });
        }

        [Fact]
        public void The_client_program_announces_itself_and_says_goodbye_on_SIGINT_and_keeps_running()
        {
            var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DirectAccessManager.exe");
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "win32", "libKernel32.so"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            stubs = Path.Combine(stubs, "stubs", "win32");
            var start = new ProcessStartInfo("mono", "\"" + program + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // LD_PRELOAD loads the stub ahead of other libraries, and LD_LIBRARY_PATH lets native
            // lookups find the other stubs. MONO_IOMAP=all makes mono tolerate Windows-style case
            // and backslashes in paths.
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(stubs, "libKernel32.so");
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var client = Process.Start(start))
            {
                try
                {
                    AcceptAnnouncedClient();
                    kill(client.Id, 2); // SIGINT: Ctrl+C
                    Assert.Equal("ClientDisconnecting", Read());
                    // False here means the process is still alive a second after Ctrl+C, which is
                    // what the test requires.
                    Assert.False(client.WaitForExit(1000), "the client ended on Ctrl+C");
                }
                finally
                {
                    // The client is killed in every outcome so it does not outlive the test.
                    // Standard error is read only after the process has exited.
                    if (!client.HasExited) client.Kill();
                }
                client.WaitForExit();
                Assert.DoesNotContain("unhandled", client.StandardError.ReadToEnd(), StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void DirectAccessFound_asks_for_the_display_once_until_OnLAN_or_DirectAccessNotFound_and_ServiceDisconnecting_closes()
        {
            StartClient();
            AcceptAnnouncedClient();
            // Trace: the first Found asks for the display and the second gets nothing. OnLAN
            // resets, so the next Found asks again. NotFound resets, and the last Found asks a
            // third time. ServiceDisconnecting then gets ClientDisconnecting and the closed pipe
            // reads as null.
            Send("DirectAccessFound", "DirectAccessFound", "OnLAN", "DirectAccessFound", "DirectAccessNotFound", "DirectAccessFound", "ServiceDisconnecting");
            Assert.Equal(new[] { "DisplayDirectAccess", "DisplayDirectAccess", "DisplayDirectAccess", "ClientDisconnecting", null },
                new[] { Read(), Read(), Read(), Read(), Read() });
        }

        [Fact]
        public void LockWorkStation_says_goodbye_closes_the_pipe_then_locks()
        {
            var captured = Path.GetTempFileName();
            // Descriptor 2 is saved first so the finally block can restore the runner's standard
            // error even when an assertion fails.
            var standardError = dup(2);
            try
            {
                using (var file = new FileStream(captured, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // From here, anything the in-process client writes to standard error lands in
                    // the temporary file.
                    dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
                    StartClient();
                    AcceptAnnouncedClient();
                    Send("LockWorkStation");
                    Assert.Equal("ClientDisconnecting", Read());
                    // A null line shows the client closed its end of the pipe after saying
                    // goodbye.
                    Assert.Null(Read());
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        // The file is reopened on every poll with FileShare.ReadWrite, because
                        // descriptor 2 still holds it open for writing.
                        using (var said = new StreamReader(new FileStream(captured, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            return said.ReadToEnd().Contains("the workstation is locked");
                    }, Patience), "the workstation was not locked");
                }
            }
            finally
            {
                dup2(standardError, 2);
                File.Delete(captured);
            }
        }

        [Fact]
        public void Unlock_opens_no_second_pipe_while_the_first_waits_and_reconnects_once_the_service_went_away_without_a_word()
        {
            // The client starts and gets an unlock while no pipe exists. The replacement server
            // then has to accept its single connection and see the two opening lines from it.
            server.Dispose();
            var client = StartClient();
            Unlock(client);
            server = NewServer();
            AcceptAnnouncedClient();
            Send("DirectAccessFound");
            Assert.Equal("DisplayDirectAccess", Read());

            // The server goes away without sending ServiceDisconnecting. Each poll unlocks again
            // and gives the connection 200 ms, so reconnection is retried until Patience runs out.
            server.Dispose();
            server = NewServer();
            var connected = server.WaitForConnectionAsync();
            Assert.True(SpinWait.SpinUntil(() =>
            {
                Unlock(client);
                return connected.Wait(200);
            }, Patience), "the client did not reconnect on unlock");
        }
    }
}
