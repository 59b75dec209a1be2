/*
 * xUnit tests of routing over loopback tcp at three levels: a TcpListener on its own, a Router
 * assembled in code from a Route and a TcpListener, and routers loaded from XML through
 * Harness.StartRouter. Applications are played by tcp protocols. The results are judged by reading
 * the routed files back and polling with WaitFor until the expected titles appear. Each test stops
 * its listener or router in a finally block, so a failing assertion still stops it.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using Xunit;
using static Gurock.SmartInspect.Router.Tests.Harness;

namespace Gurock.SmartInspect.Router.Tests
{
    public class RoutingTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one.
        /// </summary>
        public RoutingTests()
        {
            // As Program.Main does before the router logs anything.
            Directory.CreateDirectory(ApplicationData.Path);
        }

        [Fact]
        public void TcpListenerNamesClientsByTheirLogHeader()
        {
            int port = FreePort();
            var listener = new TcpListener(IPAddress.Loopback, port);
            IClient client = null;
            Packet packet = null;
            var disconnected = new ManualResetEvent(false);
            // The handlers keep the last client and packet seen. The test only reads them after
            // WaitFor has seen the packet arrive.
            listener.OnConnect += (sender, args) => client = args.Client;
            listener.OnPacket += (sender, args) => packet = args.Packet;
            listener.OnDisconnect += (sender, args) => disconnected.Set();
            listener.Start();
            try
            {
                Protocol app = App(port, "Shop", "till-1");
                Log(app, "sale");
                WaitFor(() => packet != null, "the packet");
                // The names are checked only after a packet has arrived; by then they must equal
                // the ones the application connected with.
                Assert.Equal("Shop", client.AppName);
                Assert.Equal("till-1", client.HostName);
                // Address has the form "ip:port". The remote port varies from run to run, so only
                // the prefix is checked.
                Assert.StartsWith("127.0.0.1:", client.Address);
                Assert.Equal("sale", ((LogEntry)packet).Title);

                app.Disconnect();
                Assert.True(disconnected.WaitOne(10000));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void GatewayOpensOnFirstPacketAndClosesWithItsLastClient()
        {
            string file = Path.Combine(TempDir(), "all.sil");
            int port = FreePort();
            var router = new Router();
            var listener = new TcpListener(IPAddress.Loopback, port);
            router.AddListener(listener);
            // This route has a single file connection, so every accepted client goes into all.sil.
            router.AddRoute(new Route("file(filename=\"" + file + "\")"));
            // Each disconnect releases one count, with at most 10 outstanding. Each WaitOne then
            // consumes exactly one departure.
            var left = new Semaphore(0, 10);
            listener.OnDisconnect += (sender, args) => left.Release();
            router.Start();
            try
            {
                Protocol a = App(port, "A", "h"), b = App(port, "B", "h");
                // Two clients are connected but have sent nothing, and after 200 ms the file must
                // still be missing: the output opens on the first packet, not on connect.
                Thread.Sleep(200);
                Assert.False(File.Exists(file));

                Log(a, "a1");
                Log(b, "b1");
                WaitFor(() => Titles(file).Count == 2, "a1 and b1");
                a.Disconnect();
                Assert.True(left.WaitOne(10000));
                Protocol c = App(port, "C", "h");
                Log(c, "c1");
                WaitFor(() => Titles(file).Contains("c1"), "c1");
                // C joined while B was still connected, so the output was not reopened. C1 lands
                // in the same file, which still holds a single header.
                Assert.Single(Read(file).OfType<LogHeader>());

                b.Disconnect();
                c.Disconnect();
                // Two WaitOne calls consume B's and C's departures. After that, no client is
                // connected.
                Assert.True(left.WaitOne(10000) && left.WaitOne(10000));
                Protocol d = App(port, "D", "h");
                Log(d, "d1");
                WaitFor(() => Titles(file).Contains("d1"), "d1");
                // Once the last client has left, D's packet opens the output anew. The file then
                // holds only d1, so a1, b1 and c1 are gone.
                Assert.Equal(new[] { "d1" }, Titles(file));
                LogHeader header = Read(file).OfType<LogHeader>().Single();
                // The header carries the router's own caption, not the client's name "D".
                Assert.Equal(Application.Caption, header.AppName);
                d.Disconnect();
            }
            finally
            {
                router.Stop();
            }
        }

        [Fact]
        public void TriggersGiveEachApplicationHostAndConnectionItsOwnOutput()
        {
            string dir = TempDir();
            int port;
            // The first route puts %appname% and %hostname% into the file name, and the second
            // puts %connection% into it. Each route has triggers for the placeholders it uses.
            Router router = StartRouter(
                "<route connections='file(filename=\"" + dir + "/%appname%-%hostname%.sil\")'>"
                + "<triggers><triggerapp /><triggerhost /></triggers></route>"
                + "<route connections='file(filename=\"" + dir + "/%connection%.conn\")'>"
                + "<triggers><triggerconn /></triggers></route>", out port);
            try
            {
                // There are four connections and two of them are A on h1. App i logs "m" + i, so
                // m0 and m3 both come from A on h1.
                var apps = new[] { App(port, "A", "h1"), App(port, "B", "h1"), App(port, "A", "h2"), App(port, "A", "h1") };
                for (int i = 0; i < apps.Length; i++)
                {
                    Log(apps[i], "m" + i);
                }
                string aOnH1 = Path.Combine(dir, "A-h1.sil");
                // The wait ends when A-h1.sil holds its two titles and the .conn files hold all
                // four between them.
                WaitFor(() => Titles(aOnH1).Count == 2 && Directory.GetFiles(dir, "*.conn").Sum(f => Titles(f).Count) == 4, "all outputs");

                // Worked trace: m0 and m3 come from separate connections but the same application
                // and host, so they share A-h1.sil. B-h1 gets m1 and A-h2 gets m2, which makes
                // three .sil files.
                Assert.Equal(new[] { "m0", "m3" }, Titles(aOnH1).OrderBy(t => t));
                Assert.Equal(new[] { "m1" }, Titles(Path.Combine(dir, "B-h1.sil")));
                Assert.Equal(new[] { "m2" }, Titles(Path.Combine(dir, "A-h2.sil")));
                Assert.Equal(3, Directory.GetFiles(dir, "*.sil").Length);
                // The connection trigger gives each of the four connections its own file, so each
                // .conn file holds exactly one title.
                Assert.All(Directory.GetFiles(dir, "*.conn"), f => Assert.Single(Titles(f)));
            }
            finally
            {
                router.Stop();
            }
        }

        [Fact]
        public void FiltersChooseTheClientsOfARoute()
        {
            string dir = TempDir();
            string denyFirst = Path.Combine(dir, "deny-first.sil"), both = Path.Combine(dir, "both.sil");
            int port;
            // The first route denies application "Bad" and then allows "*". The second route
            // allows application "good" and denies host "h2".
            Router router = StartRouter(
                "<route connections='file(filename=\"" + denyFirst + "\")'><filters>"
                + "<filterapp><filterdeny value=\"Bad\" /><filterallow value=\"*\" /></filterapp></filters></route>"
                + "<route connections='file(filename=\"" + both + "\")'><filters>"
                + "<filterapp><filterallow value=\"good\" /></filterapp>"
                + "<filterhost><filterdeny value=\"h2\" /></filterhost></filters></route>", out port);
            try
            {
                Protocol good = App(port, "Good", "h1"), bad = App(port, "Bad", "h1"), goodOnH2 = App(port, "Good", "h2");
                Log(good, "good");
                Log(bad, "bad");
                Log(goodOnH2, "good on h2");
                WaitFor(() => Titles(denyFirst).Count == 2 && Titles(both).Count == 2, "the routes' outputs");
                // The extra 200 ms give a wrongly routed late packet time to show up before the
                // assertions run.
                Thread.Sleep(200);

                // A deny rule before "*" decides; a value that no rule matches is let through.
                Assert.Equal(new[] { "good", "good on h2" }, Titles(denyFirst).OrderBy(t => t));
                // In the second route, Bad passes even though only "good" is listed, because no
                // rule of either filter matches it. Good on h2 is shut out by the host filter
                // alone, so a client must pass every filter.
                Assert.Equal(new[] { "bad", "good" }, Titles(both).OrderBy(t => t));
            }
            finally
            {
                router.Stop();
            }
        }

        [Fact]
        public void RouterWithoutListenersOrRoutesStopsAndStartsAgain()
        {
            // The two routers are one with a route but no listener and one with a listener but no
            // route. Each must survive an empty side.
            var withoutListeners = new Router();
            withoutListeners.AddRoute(new Route("file(filename=\"" + Path.Combine(TempDir(), "none.sil") + "\")"));
            var withoutRoutes = new Router();
            withoutRoutes.AddListener(new TcpListener(IPAddress.Loopback, FreePort()));
            foreach (Router router in new[] { withoutListeners, withoutRoutes })
            {
                // Each router is started and stopped twice. This checks that Stop reaches Stopped
                // and that a stopped router can start again.
                router.Start();
                router.Stop();
                Assert.Equal(RouterState.Stopped, router.State);
                router.Start();
                router.Stop();
            }
        }

        [Fact]
        public void RouterLogsWhatItDoesAndItsErrorsApart()
        {
            // The "missing" directory is never created, so writing the output fails once a packet
            // arrives.
            string missing = Path.Combine(TempDir(), "missing", "out.sil");
            int port;
            Router router = StartRouter("<route connections='file(filename=\"" + missing + "\")' />", out port);
            try
            {
                Log(App(port, "A", "h"), "lost");
                // The wait ends when the text error log exists and names the failed path.
                WaitFor(() => File.Exists(ApplicationData.ErrorLog)
                    && ReadShared(ApplicationData.ErrorLog).Contains(missing), "the error log");
            }
            finally
            {
                router.Stop();
            }

            // Only the error lines that mention this test's path are kept.
            string[] errors = ReadShared(ApplicationData.ErrorLog).Split('\n').Where(l => l.Contains(missing)).ToArray();
            // An error line names its level, the router as its source, and the failing part as
            // "Gateway: ProtocolException".
            Assert.Contains(" Error [SmartInspect Router@", errors[0]);
            Assert.Contains("Gateway: ProtocolException", errors[0]);
            // The text log receives errors only, so no Debug line may appear in it.
            Assert.DoesNotContain(" Debug ", ReadShared(ApplicationData.ErrorLog));

            // The packet log keeps both kinds of entry: the same error at level Error, and Debug
            // entries that trace method entry, such as Gateway.Forward.
            var entries = Read(ApplicationData.Log).OfType<LogEntry>().ToList();
            Assert.Contains(entries, e => e.Level == Level.Error && e.Title.Contains(missing));
            Assert.Contains(entries, e => e.Level == Level.Debug && e.Title == "Enter: Gateway.Forward");
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets this read succeed while the router still has the log open.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
