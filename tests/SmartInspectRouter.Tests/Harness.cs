/*
 * Shared helpers that stand up routers and played applications on loopback ports and read the
 * routed output back. StartRouter writes an XML configuration built by Config into a fresh
 * TempDir, loads it through ServiceConfiguration and RouterFactory, and starts the router. App
 * opens a tcp protocol to that port under the given application and host names, and Log sends one
 * entry through it. The outputs are files of packets: Read decodes them and Titles keeps only the
 * entry titles. Tests poll these readers through WaitFor rather than checking once after logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using Gurock.SmartInspect.Router.Configuration;
using Xunit;

namespace Gurock.SmartInspect.Router.Tests
{
    /// <summary>Routers on loopback ports, applications played by the tcp protocol, and their outputs read back.</summary>
    public static class Harness
    {
        public static string TempDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call creates a directory
            // of its own and tests never share output files.
            string dir = Path.Combine(Path.GetTempPath(), "router-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port. The probe is stopped at once
            // so that the caller can bind that port itself.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string Config(int port, string routes)
        {
            return "<router><listeners><tcplistener ip=\"127.0.0.1\" port=\"" + port
                + "\" /></listeners><routes>" + routes + "</routes></router>";
        }

        /// <summary>Loads a configuration as the service does and starts its router.</summary>
        public static Router StartRouter(string routes, out int port)
        {
            port = FreePort();
            string file = Path.Combine(TempDir(), "SmartInspectRouter.xml");
            File.WriteAllText(file, Config(port, routes));
            router config = ServiceConfiguration.GetConfiguration(ApplicationData.Schema, file);
            Router result = RouterFactory.GetRouter(config);
            // The router is returned already started, and the caller must Stop it. The tests do
            // this in finally blocks.
            result.Start();
            return result;
        }

        public static Protocol App(int port, string appName, string hostName)
        {
            var options = new Dictionary<string, string> { { "host", "127.0.0.1" }, { "port", port.ToString() } };
            Protocol app = ProtocolFactory.GetProtocol("tcp", options);
            // The names are set before Connect, so they are in place for the whole connection. The
            // listener test reads them back as the client's AppName and HostName.
            app.AppName = appName;
            app.HostName = hostName;
            app.Connect();
            return app;
        }

        public static void Log(Protocol app, string title)
        {
            // Each entry has level Message, session "Main", the local time, and the application's
            // own names.
            app.WritePacket(new LogEntry(Level.Message, "Main", title, DateTime.Now, app.AppName, app.HostName));
        }

        public static List<Packet> Read(string path)
        {
            var packets = new List<Packet>();
            // A file that does not exist yet gives an empty list, so WaitFor conditions can poll
            // before the router has created the output.
            if (File.Exists(path))
            {
                // FileShare.ReadWrite | FileShare.Delete lets this read succeed while the router
                // still holds the file open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    Packet packet;
                    while ((packet = Packet.Read(stream)) != null)
                    {
                        packets.Add(packet);
                    }
                }
            }
            return packets;
        }

        public static List<string> Titles(string path)
        {
            // LogHeader packets are dropped here, so only entry titles are returned, in file
            // order.
            return Read(path).OfType<LogEntry>().Select(entry => entry.Title).ToList();
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // The condition is polled every 50 ms. The assertion fails the test only after a false
            // check made past the 15-second deadline.
            DateTime deadline = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
