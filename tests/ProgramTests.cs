/*
 * Runs the built TordaLin.Win32 program as a child process and checks what it prints and its exit
 * code. AnalyticsServiceStub launches a Python stub service on a free loopback port and waits
 * until it accepts connections. xUnit shares one stub across ProgramTests and disposes it
 * afterwards. Each test passes the stub's address to the program through the http_proxy
 * environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TordaLin.Win32.Tests
{
    // Starts stubs/analytics_service.py on a free port for the tests of this class.
    public class AnalyticsServiceStub : IDisposable
    {
        public readonly String Proxy;
        private readonly Process service;

        public AnalyticsServiceStub()
        {
            int port = FreePort();

            String root = AppContext.BaseDirectory;
            // Walks up from the output folder until a directory holding "stubs" is found, because
            // the script path and working directory are relative to it.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                // BaseDirectory ends with a separator, and without the trim GetDirectoryName would
                // return the same folder and never climb.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            service = Process.Start(new ProcessStartInfo("python3", "stubs/analytics_service.py " + port)
            {
                WorkingDirectory = root,
                RedirectStandardError = true
            });
            // Reading stderr asynchronously with an empty handler drains the pipe, so the stub
            // cannot block on a full error buffer.
            service.ErrorDataReceived += delegate { };
            service.BeginErrorReadLine();
            Proxy = "http://127.0.0.1:" + port;

            // Polls every 100 ms; attempts 0 to 99 are caught, so the connect on attempt 100
            // throws and the constructor fails after about ten seconds.
            for (int attempt = 0; ; ++attempt)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port, which is read back and released
            // for the caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill then wait, so the stub has fully exited before the fixture is gone.
            service.Kill();
            service.WaitForExit();
        }
    }

    public class ProgramTests : IClassFixture<AnalyticsServiceStub>
    {
        private String proxy;

        public ProgramTests(AnalyticsServiceStub stub)
        {
            this.proxy = stub.Proxy;
        }

        /// <summary>
        /// ArgumentList passes each argument as one element, so values with spaces or '&amp;'
        /// arrive intact.
        /// </summary>
        private Process start(params String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TordaLin.Win32.dll"));
            foreach (String arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["http_proxy"] = proxy;
            return Process.Start(info);
        }

        private String run(params String[] args)
        {
            Process program = start(args);
            // Output is read to the end before waiting, so a full stdout pipe cannot stall the
            // child while the test waits.
            String output = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(30000));
            Assert.Equal(0, program.ExitCode);
            return output;
        }

        [Fact]
        public void FewerThanFourArgumentsListsTheCommands()
        {
            Assert.Equal("Please issue one of the following commands: StartNewSession, AddEvent\n", run("secret", "1.0"));
        }

        [Fact]
        public void UnknownCommandPrintsTheFormat()
        {
            Assert.StartsWith("Format: <secret> <version> <platform> <command>.", run("secret", "1.0", "pc", "Jump"));
        }

        [Fact]
        public void AddEventSendsTheNameAndItsPairs()
        {
            Assert.Equal("Event Jump [speed=3 & more, level=2] not recorded: no open session\n",
                run("pairs", "1.0", "pc", "addevent", "Jump", "speed", "3 & more", "level", "2"));
        }

        [Fact]
        public void AddEventWithoutANameSendsNothing()
        {
            Assert.Equal("", run("noname", "1.0", "pc", "AddEvent"));
        }

        [Fact]
        public void AddEventReportsAServiceThatCannotBeReached()
        {
            // Points the proxy at a port nobody listens on, so the send is refused and the program
            // is expected to exit with 1.
            proxy = "http://127.0.0.1:" + AnalyticsServiceStub.FreePort();
            Process program = start("down", "1.0", "pc", "AddEvent", "Jump");
            Assert.StartsWith("Connection refused", program.StandardOutput.ReadToEnd());
            Assert.True(program.WaitForExit(30000));
            Assert.Equal(1, program.ExitCode);
        }

        [Fact]
        public void StartNewSessionLastsAsLongAsTheGame()
        {
            String folder = Directory.CreateTempSubdirectory().FullName;
            // A copy of sleep named Game runs for four seconds; the assertions expect the session
            // to stay open until it exits.
            File.Copy("/bin/sleep", Path.Combine(folder, "Game"));
            Process game = Process.Start(Path.Combine(folder, "Game"), "4");

            Process session = start("session", "1.0", "pc", "StartNewSession");
            // The session number is taken from the first line so the later AddEvent and closing
            // lines can be matched against it.
            String opened = session.StandardOutput.ReadLine();
            Assert.Matches("^Session [0-9]+ opened$", opened);
            String number = opened.Split(' ')[1];
            Assert.Equal("Event Jump [] added to session " + number + "\n", run("session", "1.0", "pc", "AddEvent", "Jump"));

            Assert.False(session.HasExited);
            game.WaitForExit();
            Assert.Equal("Session " + number + " closed with 1 events", session.StandardOutput.ReadLine());
            Assert.True(session.WaitForExit(30000));
            Directory.Delete(folder, true);
        }
    }
}
