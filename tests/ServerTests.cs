/*
 * Integration tests that need the zone, update and gateway servers from stubs/servers.sh to be
 * running. Zone(folder) fetches a zone into a new folder and asserts that the fetch worked. Tunnel
 * opens a CONNECT tunnel for hosted.pat through a started PatProxy and wraps it in TLS that
 * accepts any server certificate. Connect sends one GET with Connection: close and reads the whole
 * answer once the server closes. Every proxy gets the one Local certificate made for the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using SolteBex;
using Syteto.Pat;
using Xunit;
using static Syteto.Tests.Shared;

namespace Syteto.Tests
{
    // The zone, the update check and the gateway bridge against the stand-in servers, which
    // `bash stubs/servers.sh` starts.
    public class ServerTests
    {
        /// <summary>
        /// The servers are expected to answer this URL with a zone that has hosted.pat, a 32-byte
        /// ptls key and the nova ending.
        /// </summary>
        private const string ZoneUrl = "https://zone.example/v1/zone";
        // This computer's own certificate for the bridge, made as the browser makes it.
        private static readonly X509Certificate2 Local = LocalIdentity.Load(Folder());

        [Fact]
        public void RefreshKeepsTheZoneAndLearnsItsEndings()
        {
            var folder = Folder();
            var store = new PatZoneStore(folder, ZoneUrl);
            // A successful Refresh sets LastChecked to the current UTC time and saves the zone, so
            // a second store on the same folder reads back the same serial without fetching.
            Assert.True(store.Refresh());
            Assert.True(store.Zone.Names["hosted.pat"].Hosted);
            Assert.Equal(32, store.Zone.Ptls[0].Length);
            Assert.Contains("nova", PatNames.Endings());
            Assert.True(store.LastChecked > DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal(store.Zone.Serial, new PatZoneStore(folder, ZoneUrl).Zone.Serial);
        }

        [Fact]
        public void RefreshFailsWhenTheServerAnswersAnError()
        {
            // The servers answer this path with an error, so Refresh returns false and leaves
            // neither a zone nor a check time.
            var store = new PatZoneStore(Folder(), "https://zone.example/v1/none");
            Assert.False(store.Refresh());
            Assert.Null(store.Zone);
            Assert.Equal(DateTime.MinValue, store.LastChecked);
        }

        [Fact]
        public void UpdateCheckFindsANewerVersion()
        {
            // Check returns the newer release, or null when there is none, as for 99.0.
            var newer = Updates.Check("0.13.1");
            Assert.True(Updates.IsNewer(newer.Version, "0.13.1"));
            Assert.StartsWith("https://homepage.example/", newer.Url);
            Assert.Null(Updates.Check("99.0"));
        }

        [Fact]
        public void HostedPageComesThroughTheSecureBridge()
        {
            var answer = Connect(Zone(Folder()), "/");
            Assert.Equal(200, answer.Status);
            Assert.Contains("<title>Hosted</title>", Encoding.UTF8.GetString(answer.Body));
        }

        [Fact]
        public void UpgradedStreamCarriesBytesBothWays()
        {
            using (var proxy = new PatProxy(Zone(Folder()), Local).Start())
            using (var tls = Tunnel(proxy))
            {
                // After the 101 answer the tunnel carries raw bytes. The echo upgrade sends back
                // what it gets, and the blank line lets Head read the reply.
                Send(tls, "GET /echo HTTP/1.1\r\nHost: hosted.pat\r\nConnection: Upgrade\r\nUpgrade: echo\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 101", Head(tls));
                Send(tls, "ping\r\n\r\n");
                Assert.Equal("ping\r\n\r\n", Head(tls));
            }
        }

        [Fact]
        public void BigUploadGoesOnItsOwnSessionAsTheGatewayMakesRoom()
        {
            using (var proxy = new PatProxy(Zone(Folder()), Local).Start())
            using (var tls = Tunnel(proxy))
            {
                // A 600000-byte body. Gateways.Own being set afterwards shows that the upload went
                // over a separate gateway session.
                Send(tls, "POST / HTTP/1.1\r\nHost: hosted.pat\r\nContent-Length: 600000\r\nConnection: close\r\n\r\n");
                tls.Write(new byte[600000], 0, 600000);
                Assert.Equal(200, PatHttp.Read(ReadAll(tls)).Status);
                Assert.NotNull(proxy.Gateways.Own);
            }
        }

        [Fact]
        public void SessionsFullOfStreamsAreClosedOnceTheirStreamsEnd()
        {
            // The proxy is not started, because the test drives its gateway pool directly.
            using (var proxy = new PatProxy(Zone(Folder()), Local))
            {
                var fields = new[] { new KeyValuePair<string, string>(":method", "GET"), new KeyValuePair<string, string>(":name", "hosted.pat"),
                    new KeyValuePair<string, string>(":path", "/") };
                var held = new List<(PtlsSession2 session, PtlsStream stream)>();
                // The ordinary session and the own one, each filled until a new one takes its place.
                foreach (var big in new[] { false, true })
                {
                    // big picks the ordinary or the own session. Open adds streams until it
                    // returns null when the session is full, and the next Stream call must then
                    // come from a new session.
                    var first = proxy.Gateways.Stream(null, id => Ptls.Head2(id, fields), big);
                    held.Add((first.session, first.stream));
                    for (PtlsStream s; (s = first.session.Open()) != null; ) held.Add((first.session, s));
                    Assert.NotSame(first.session, proxy.Gateways.Stream(null, id => Ptls.Head2(id, fields), big).session);
                }
                foreach (var h in held) h.session.Finished(h.stream);
                // Finishing every stream should let each full session close. The loop polls for up
                // to 15 seconds (150 × 100 ms).
                for (int i = 0; i < 150 && !held.All(h => h.session.Dead); i++) Thread.Sleep(100);
                Assert.True(held.All(h => h.session.Dead));
            }
        }

        [Fact]
        public void HostedPageComesThroughThePlainBridge()
        {
            using (var proxy = new PatProxy(Zone(Folder()), Local).Start())
            using (var client = new TcpClient("127.0.0.1", proxy.Port))
            {
                // An absolute-URI GET with no CONNECT and no TLS on the client side still reaches
                // the hosted page.
                Send(client.GetStream(), "GET http://hosted.pat/ HTTP/1.1\r\nHost: hosted.pat\r\n\r\n");
                var answer = PatHttp.Read(ReadAll(client.GetStream()));
                Assert.Equal(200, answer.Status);
                Assert.Contains("<title>Hosted</title>", Encoding.UTF8.GetString(answer.Body));
            }
        }

        [Fact]
        public void EarlyRequestRefusedIsSentAgain()
        {
            // The Late page must arrive with 200, so an early request that was refused has to be
            // sent again.
            var answer = Connect(Zone(Folder()), "/late.html");
            Assert.Equal(200, answer.Status);
            Assert.Contains("<title>Late</title>", Encoding.UTF8.GetString(answer.Body));
        }

        [Fact]
        public void SessionThatDiesIsTriedOnceMore()
        {
            // The GUID in the query gives each run its own path.
            var answer = Connect(Zone(Folder()), "/drop.html?" + Guid.NewGuid().ToString("N"));
            Assert.Equal(200, answer.Status);
            Assert.Contains("<title>Dropped once</title>", Encoding.UTF8.GetString(answer.Body));
        }

        [Fact]
        public void GatewayWithAnotherKeyIsAnswered502()
        {
            string folder = Folder(), other = Folder();
            var store = Zone(folder);
            // Copies the saved zone with its first ptls key replaced by a random 32-byte key. The
            // gateway doesn't match that key, and the proxy answers 502.
            var key = new byte[32];
            new Random().NextBytes(key);
            File.WriteAllText(Path.Combine(other, "zone.json"), File.ReadAllText(Path.Combine(folder, "zone.json"))
                .Replace(Convert.ToBase64String(store.Zone.Ptls[0]), Convert.ToBase64String(key)));
            Assert.Equal(502, Connect(new PatZoneStore(other, ZoneUrl), "/").Status);
        }

        private static PatZoneStore Zone(string folder)
        {
            var store = new PatZoneStore(folder, ZoneUrl);
            Assert.True(store.Refresh());
            return store;
        }

        // A GET for hosted.pat through the proxy's CONNECT, as the engine sends it.
        private static PatHttp.Response Connect(PatZoneStore zone, string path)
        {
            using (var proxy = new PatProxy(zone, Local).Start())
            using (var tls = Tunnel(proxy))
            {
                Send(tls, "GET " + path + " HTTP/1.1\r\nHost: hosted.pat\r\nConnection: close\r\n\r\n");
                return PatHttp.Read(ReadAll(tls));
            }
        }

        private static SslStream Tunnel(PatProxy proxy)
        {
            var net = new TcpClient("127.0.0.1", proxy.Port).GetStream();
            Send(net, "CONNECT hosted.pat:443 HTTP/1.1\r\nHost: hosted.pat:443\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200", Head(net));
            // The callback accepts any server certificate, so these tests check the bridge and not
            // the local certificate chain.
            var tls = new SslStream(net, false, (s, c, chain, errors) => true);
            tls.AuthenticateAsClient("hosted.pat");
            return tls;
        }

        private static byte[] ReadAll(Stream s)
        {
            var all = new MemoryStream();
            // CopyTo returns only when the server closes the connection, which the Connection:
            // close header in each request makes happen.
            s.CopyTo(all);
            return all.ToArray();
        }
    }
}
