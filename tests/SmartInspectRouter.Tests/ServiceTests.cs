/*
 * Runs the built SmartInspectRouter.exe as a separate process: under mono with /install or
 * /uninstall, or as a service under mono-service. Each test instance works in its own temporary
 * directory. Start points XDG_CONFIG_HOME at its config folder, where the router's own logs are
 * read under AppData. It points SCM_DATABASE at services.txt, which the tests read as the register
 * of installed services. The tests judge by exit codes, by that file, by the routed output, and by
 * the router's packet log and text error log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Xunit;
using static Gurock.SmartInspect.Router.Tests.Harness;

namespace Gurock.SmartInspect.Router.Tests
{
    /// <summary>The router as its users run it: SmartInspectRouter.exe under mono-service.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh directory.
        /// </summary>
        private readonly string m_Dir = TempDir();

        private string AppData
        {
            get { return Path.Combine(m_Dir, "config", "SmartInspect\\Router"); }
        }

        private Process StartService(string config)
        {
            string app = Path.Combine(m_Dir, "app");
            Directory.CreateDirectory(app);
            // The executable, library and schema are copied so that the service runs with the
            // SmartInspectRouter.xml written next to them.
            foreach (string name in new[] { "SmartInspectRouter.exe", "Gurock.SmartInspect.dll", "SmartInspectRouter.xsd" })
            {
                File.Copy(Path.Combine(Application.Directory, name), Path.Combine(app, name));
            }
            File.WriteAllText(Path.Combine(app, "SmartInspectRouter.xml"), config);

            // --no-daemon keeps the service in the foreground so that the returned Process tracks
            // it. -l names the lock file. -d makes m_Dir the working directory, which is why the
            // relative "routed.sil" is later read from m_Dir.
            return Start("mono-service",
                "--no-daemon -l:" + m_Dir + "/lock -d:" + m_Dir + " " + app + "/SmartInspectRouter.exe");
        }

        private Process Start(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments);
            // EnvironmentVariables only take effect when UseShellExecute is false.
            info.UseShellExecute = false;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(m_Dir, "config");
            info.EnvironmentVariables["SCM_DATABASE"] = ServiceDatabase;
            return Process.Start(info);
        }

        private string ServiceDatabase
        {
            get { return Path.Combine(m_Dir, "services.txt"); }
        }

        /// <summary>Runs SmartInspectRouter.exe with one argument, as a user installs the service.</summary>
        private void RunRouter(string argument)
        {
            // The path is quoted so that a path containing spaces stays a single argument.
            Process router = Start("mono", "\"" + Application.Path + "\" " + argument);
            // The command must finish within 20 seconds, or the test fails.
            Assert.True(router.WaitForExit(20000));
        }

        [Fact]
        public void InstallAndUninstallRegisterTheService()
        {
            RunRouter("/install");
            // Worked trace: one line holds four tab-separated fields, in the order of
            // ServiceInfo's ShortName, DisplayName, ServicePath and ServiceUser. Here they are
            // SmartInspectRouter, SmartInspect Router, the executable's path and LocalSystem.
            Assert.Equal(new[] { "SmartInspectRouter\tSmartInspect Router\t" + Application.Path + "\tLocalSystem" },
                File.ReadAllLines(ServiceDatabase));

            RunRouter("/uninstall");
            // Uninstalling leaves the register file in place but empty.
            Assert.Empty(File.ReadAllLines(ServiceDatabase));
        }

        [Fact]
        public void InstallingTwiceOrUninstallingAMissingServiceIsLogged()
        {
            // Uninstalling when nothing is installed fails, and so does the second install. Each
            // failure adds one line to the error log, in order, while the register keeps its
            // single entry.
            RunRouter("/uninstall");
            RunRouter("/install");
            RunRouter("/install");

            string[] errors = File.ReadAllLines(Path.Combine(AppData, "SmartInspectRouter.txt"));
            Assert.Equal(2, errors.Length);
            Assert.EndsWith("Service: Win32Exception: Service does not exist", errors[0]);
            Assert.EndsWith("Service: Win32Exception: Service exists", errors[1]);
            Assert.Single(File.ReadAllLines(ServiceDatabase));
        }

        [Fact]
        public void ServiceStartsRoutesAndStopsWithClientsConnected()
        {
            int port = FreePort();
            Process service = StartService(Config(port,
                "<route connections='file(filename=\"routed.sil\")' />"));
            Protocol alpha = null;
            // The service listens only after it has started. A ProtocolException on connect means
            // it is not listening yet, so the connect is retried.
            WaitFor(() =>
            {
                try
                {
                    alpha = App(port, "Alpha", "h");
                    return true;
                }
                catch (ProtocolException)
                {
                    return false;
                }
            }, "the service to listen");
            Protocol beta = App(port, "Beta", "h");
            Log(alpha, "one");
            Log(beta, "two");
            string routed = Path.Combine(m_Dir, "routed.sil");
            WaitFor(() => Titles(routed).Count == 2, "the routed packets");
            // Beta is still connected when the service is stopped.
            alpha.Disconnect();

            // kill with no signal option sends SIGTERM. The service must then exit on its own with
            // code 0.
            Process.Start("kill", service.Id.ToString()).WaitForExit();
            Assert.True(service.WaitForExit(20000), "the service did not stop");
            Assert.Equal(0, service.ExitCode);

            Assert.Equal(new[] { "one", "two" }, Titles(routed).OrderBy(t => t));
            // The packet log must show both OnStart and OnStop completing, and the error log must
            // exist but stay empty.
            var own = Titles(Path.Combine(AppData, "SmartInspectRouter.sil"));
            Assert.Contains("Leave: Service.OnStart", own);
            Assert.Contains("Leave: Service.OnStop", own);
            Assert.Equal("", File.ReadAllText(Path.Combine(AppData, "SmartInspectRouter.txt")));
        }

        /// <summary>
        /// The first configuration has a non-numeric port and fails XML schema validation. The
        /// second names the unknown protocol "nosuch" and fails when routes are built.
        /// </summary>
        [Theory]
        [InlineData("<router><listeners><tcplistener ip=\"127.0.0.1\" port=\"x\" /></listeners></router>",
            "XmlSchemaValidationException")]
        [InlineData("<router><listeners><tcplistener ip=\"127.0.0.1\" port=\"1\" /></listeners>"
            + "<routes><route connections='nosuch(a=\"b\")' /></routes></router>",
            "Service: SmartInspectException: Unknown protocol \"nosuch\"")]
        public void ConfigurationErrorStopsTheStartAndIsLogged(string config, string error)
        {
            Process service = StartService(config);
            // A configuration error must end the process by itself with a nonzero exit code, and
            // the cause must be written to the text error log.
            Assert.True(service.WaitForExit(20000), "the service did not give up");
            Assert.NotEqual(0, service.ExitCode);
            string errors = File.ReadAllText(Path.Combine(AppData, "SmartInspectRouter.txt"));
            Assert.Contains(error, errors);
        }
    }
}
