/*
 * Unit tests for the Pat library that run without outside servers. Each test either writes zone
 * JSON into a fresh temporary folder and loads it through a PatZoneStore, or parses a zone
 * directly, then checks the proxy, trust, address, link, page and update helpers against it.
 * Shared supplies the folders, the PEM files under stubs/certs, and byte-level writing and head
 * reading on a raw stream. LibraryTests.Ask opens one TCP connection to a started PatProxy, sends
 * a request, reads the response head and lets a callback keep using the same stream before the
 * connection is disposed. Forward.Zone and PatNames are process-wide state, so tests that touch
 * them must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Syteto.Pat;
using Xunit;
using static Syteto.Tests.Shared;

// PatNames holds one vocabulary for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syteto.Tests
{
    /// <summary>What the tests share: the checkout's files, new folders, and HTTP heads on a stream.</summary>
    internal static class Shared
    {
        /// <summary>The checkout's top folder, found from the test's output folder.</summary>
        public static string Top()
        {
            // Walks up from the output folder one parent at a time until it reaches a folder with
            // a stubs subfolder. If there is no such folder, dir becomes null past the root and
            // the next FullName access throws.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Returns the text of stubs/certs/&lt;name&gt;.pem, so tests hand PEM strings, not
        /// certificate objects, to the code under test.
        /// </summary>
        public static string Pem(string name) { return File.ReadAllText(Path.Combine(Top(), "stubs", "certs", name + ".pem")); }

        /// <summary>A new empty folder for a test's files.</summary>
        public static string Folder()
        {
            // A GUID in N format (32 hex digits, no dashes) makes every folder name unique, so one
            // test never sees another test's saved zone.
            string folder = Path.Combine(Path.GetTempPath(), "syteto-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A zone store read back from a saved copy in a new folder.</summary>
        public static PatZoneStore Saved(string json)
        {
            string folder = Folder();
            // The store is given this folder and reads zone.json from it. The URL uses the
            // reserved .invalid ending, which never resolves.
            File.WriteAllText(Path.Combine(folder, "zone.json"), json);
            return new PatZoneStore(folder, "https://zone.invalid/v1/zone");
        }

        /// <summary>
        /// Encoding.ASCII turns any non-ASCII character into '?', so requests must stay ASCII.
        /// Flush pushes the request out before the caller starts waiting for an answer.
        /// </summary>
        public static void Send(Stream s, string text)
        {
            var b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        /// <summary>An HTTP head, up to and with its blank line; a stream that ends first throws.</summary>
        public static string Head(Stream s)
        {
            var head = new StringBuilder();
            // Reads one byte at a time so nothing past the blank line is taken from the stream; a
            // body or tunnelled bytes stay there for the next reader. Each byte becomes one char,
            // which fits the ASCII heads seen here.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                // ReadByte gives -1 at end of stream. Throwing here keeps the loop from spinning
                // forever on a closed connection.
                if (b < 0) throw new EndOfStreamException();
                head.Append((char)b);
            }
            return head.ToString();
        }
    }

    public class LibraryTests
    {
        /// <summary>
        /// Returns only the response head. The optional callback runs on the same open stream
        /// before the client is disposed, so it can read a body or exchange tunnelled bytes. Once
        /// Ask returns, the connection is closed.
        /// </summary>
        static string Ask(PatProxy proxy, string request, Action<NetworkStream> then = null)
        {
            using (var client = new TcpClient("127.0.0.1", proxy.Port))
            {
                var stream = client.GetStream();
                // With a 15000 ms read timeout, a proxy that never answers makes Read throw an
                // IOException and fail the test instead of hanging it.
                stream.ReadTimeout = 15000;
                Send(stream, request);
                string head = Head(stream);
                then?.Invoke(stream);
                return head;
            }
        }

        [Fact]
        public void ProxyServesItsPac()
        {
            using (var proxy = new PatProxy(Saved("{}")).Start())
            {
                string pac = null;
                // ReadToEnd reads the PAC body after the head and returns only when the proxy
                // closes the connection.
                string head = Ask(proxy, "GET /proxy.pac HTTP/1.1\r\nHost: x\r\n\r\n", s => pac = new StreamReader(s).ReadToEnd());
                Assert.StartsWith("HTTP/1.1 200", head);
                Assert.Contains("application/x-ns-proxy-autoconfig", head);
                // The first PAC line must list pat as a "name":1 pair. The second line must list
                // ordinary endings such as com but not crest, which is a Pat ending according to
                // ZoneIsReadBackFromDisk.
                Assert.Contains("\"pat\":1", pac.Split('\n')[0]);
                Assert.Contains("\"com\":1", pac.Split('\n')[1]);
                Assert.DoesNotContain("\"crest\":1", pac.Split('\n')[1]);
                // The PAC rule must point at the proxy's own loopback port, which is only known
                // from proxy.Port after Start.
                Assert.Contains("return \"PROXY 127.0.0.1:" + proxy.Port + "\"", pac);
            }
        }

        [Fact]
        public void ProxyTunnelsAPatNameToItsAddressAndRefusesTheRest()
        {
            // Port 0 lets the OS pick a free port. The task below accepts one client, makes a
            // single Read of up to five bytes and writes back exactly what it got.
            var site = new TcpListener(IPAddress.Loopback, 0);
            site.Start();
            int port = ((IPEndPoint)site.LocalEndpoint).Port;
            Task.Run(() =>
            {
                using (var c = site.AcceptTcpClient())
                {
                    var b = new byte[5]; int n = c.GetStream().Read(b, 0, 5);
                    c.GetStream().Write(b, 0, n);
                }
            });
            // echo.pat resolves to loopback. gone.pat has a record with an empty a list, so the
            // proxy knows the name but has no address for it.
            var zones = Saved("{\"endings\":[\"pat\"],\"names\":{\"echo.pat\":{\"a\":[\"127.0.0.1\"]},\"gone.pat\":{\"a\":[]}}}");
            // With this computer's own certificate, as the browser runs it: a name that no gateway
            // serves is still tunnelled on a port other than 443.
            using (var proxy = new PatProxy(zones, SolteBex.LocalIdentity.Load(Folder())).Start())
            {
                // Ports holds the ports the proxy allows for tunnels. The listener's random port
                // is added so the CONNECT below gets through.
                proxy.Ports.Add(port);
                string echoed = null;
                string head = Ask(proxy, "CONNECT echo.pat:" + port + " HTTP/1.1\r\n\r\n", s =>
                {
                    s.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                    // Loops until all five bytes arrive or Read returns 0 at end of stream. A
                    // short echo leaves zero bytes at the end of the buffer, and the Equal check
                    // then fails.
                    var b = new byte[5]; int n = 0, r; while (n < 5 && (r = s.Read(b, n, 5 - n)) > 0) n += r;
                    echoed = Encoding.ASCII.GetString(b);
                });
                Assert.StartsWith("HTTP/1.1 200", head);
                Assert.Equal("hello", echoed);
                // Each case uses its own connection. A non-Pat name gives 403. An allowed name on
                // a port not in Ports gives 403 (port 81, or 82 if the listener took 81). A name
                // with no addresses gives 502. A CONNECT without a port gives 400. A plain GET to
                // a non-Pat host gives 403.
                Assert.StartsWith("HTTP/1.1 403", Ask(proxy, "CONNECT example.com:" + port + " HTTP/1.1\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 403", Ask(proxy, "CONNECT echo.pat:" + (port == 81 ? 82 : 81) + " HTTP/1.1\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 502", Ask(proxy, "CONNECT gone.pat:" + port + " HTTP/1.1\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 400", Ask(proxy, "CONNECT echo.pat HTTP/1.1\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 403", Ask(proxy, "GET http://example.com/ HTTP/1.1\r\n\r\n"));
            }
            site.Stop();
        }

        [Fact]
        public void ZoneIsReadBackFromDisk()
        {
            // The saved zone covers several awkward records: a name with capitals and a trailing
            // dot, a forwarding record, a suspended record and an empty one.
            var zones = Saved("{\"serial\":7,\"endings\":[\"moon\",\"pat\"],\"gateways\":[\"127.0.0.9\"]," +
                "\"ptls\":[\"" + Convert.ToBase64String(new byte[32]) + "\"],\"cas\":[" + Json.Write(Pem("pat_ca")) + "]," +
                "\"names\":{\"Lumen.Moon.\":{\"a\":[\"127.0.0.3\"],\"aaaa\":[\"::1\"]},\"shop.pat\":{\"forward\":\"https://shop.example.com\"}," +
                "\"old.pat\":{\"a\":[\"127.0.0.3\"],\"suspended\":\"unpaid\"},\"empty.pat\":{}}}");
            var zone = zones.Zone;
            Assert.Equal(7, zone.Serial);
            // LastChecked stays at MinValue because the zone came from disk, not from a successful
            // Refresh.
            Assert.Equal(DateTime.MinValue, zones.LastChecked);
            // Loading the zone adds its endings to the shared PatNames vocabulary. crest is known
            // too, even though this zone lists only moon and pat.
            Assert.Contains("moon", PatNames.Endings());
            Assert.Contains("crest", PatNames.Endings());
            // IsPat matches lumen.moon in lower case without a dot, so the key Lumen.Moon. is
            // normalised on load.
            Assert.True(PatNames.IsPat("lumen.moon"));
            Assert.Single(zone.Cas);
            Assert.Equal(32, zone.Ptls[0].Length);
            Assert.Equal(new[] { "127.0.0.9" }, zone.Gateways);
            // Record lookups ignore case and a trailing dot, so SHOP.pat. finds shop.pat.
            Assert.Equal("https://shop.example.com", zones.Record("SHOP.pat.").Forward);
            Assert.Null(zones.Record("none.pat"));
            Assert.Equal(new[] { IPAddress.Parse("127.0.0.3"), IPAddress.IPv6Loopback }, zones.Addresses("lumen.moon"));
            Assert.Empty(zones.Addresses("none.pat"));
            // Sites holds only names that lead somewhere: lumen.moon has addresses and shop.pat
            // forwards. The suspended old.pat and the empty empty.pat are left out. Sorting keeps
            // the check independent of the order Sites returns.
            Assert.Equal(new[] { "lumen.moon", "shop.pat" }, zone.Sites.OrderBy(n => n));
        }

        [Fact]
        public void ABrokenSavedZoneCountsAsNone()
        {
            // Truncated JSON and a top-level array both leave Zone null instead of throwing.
            Assert.Null(Saved("{\"names\":").Zone);
            Assert.Null(Saved("[1]").Zone);
        }

        [Fact]
        public void TrustTakesLeafCaAndRootOnly()
        {
            // Trusts two root PEMs. Verify takes the name, a chain with the leaf first, and a zone
            // whose cas can supply the intermediate; null means no zone CAs.
            var trust = new PatTrust(Pem("pat_root"), Pem("syteto_root"));
            var zone = PatZone.Parse("{\"cas\":[" + Json.Write(Pem("pat_ca")) + "]}");
            // In order: the leaf with its CA passes; the leaf alone passes when the zone supplies
            // the CA; a name the leaf doesn't cover fails; the leaf alone without a zone fails; a
            // chain to an unknown CA fails; unparsable PEM text fails; and the valid chain fails
            // when checked at the earlier time given as the fourth argument.
            Assert.True(trust.Verify("lumen.crest", new[] { Pem("lumen"), Pem("pat_ca") }, null));
            Assert.True(trust.Verify("lumen.crest", new[] { Pem("lumen") }, zone));
            Assert.False(trust.Verify("other.crest", new[] { Pem("lumen"), Pem("pat_ca") }, null));
            Assert.False(trust.Verify("lumen.crest", new[] { Pem("lumen") }, null));
            Assert.False(trust.Verify("broken.pat", new[] { Pem("broken"), Pem("other_ca") }, zone));
            Assert.False(trust.Verify("lumen.crest", new[] { Pem("lumen"), "not a pem" }, null));
            Assert.False(trust.Verify("lumen.crest", new[] { Pem("lumen"), Pem("pat_ca") }, null, new DateTime(2001, 1, 1)));
        }

        [Fact]
        public void AddressesFollowTheirRules()
        {
            Assert.Equal("ptls://lumen.crest/a?b", Addresses.Display("https://Lumen.crest/a?b"));
            Assert.Equal("ptl://lumen.crest/", Addresses.Display("http://lumen.crest/"));
            Assert.Equal("pb://start", Addresses.Display("https://browser.syteto.invalid/start"));
            Assert.Equal("https://example.com/", Addresses.Display("https://example.com/"));
            // Engine reverses Display for the engine and gives null when there is no host.
            Assert.Equal("http://lumen.crest/x", Addresses.Engine("ptl://lumen.crest/x"));
            Assert.Null(Addresses.Engine("ptls:///x"));
            // A share link is Addresses.Open followed by host and path, and FromShareLink restores
            // the https address. An explicit port makes ShareLink return null.
            string link = Addresses.ShareLink("https://lumen.crest/a?b");
            Assert.Equal(Addresses.Open + "lumen.crest/a?b", link);
            Assert.Equal("https://lumen.crest/a?b", Addresses.FromShareLink(link));
            Assert.Null(Addresses.ShareLink("https://lumen.crest:8443/"));
            var zone = PatZone.Parse("{\"names\":{\"lumen.crest\":{\"a\":[\"127.0.0.3\"]}}}");
            // One word that matches a zone name becomes that site, ignoring case. An unknown word
            // goes to search.pat, percent-encoded ("red fox" becomes red%20fox); with no zone it
            // is tried as word.pat instead. Text with a dot is taken as an ordinary address.
            Assert.Equal("https://lumen.crest", Addresses.Resolve("Lumen", zone));
            Assert.Equal("https://search.pat/?q=nothing", Addresses.Resolve("nothing", zone));
            Assert.Equal("https://nothing.pat", Addresses.Resolve("nothing", null));
            Assert.Equal("https://search.pat/?q=red%20fox", Addresses.Resolve("red fox", zone));
            Assert.Equal("https://example.com/x", Addresses.Resolve("example.com/x", zone));
            Assert.Equal("start", Addresses.Page("pb://start"));
            // Shown drops a bare trailing slash and shows only the host for ordinary sites.
            Assert.Equal("ptls://lumen.crest", Addresses.Shown("https://lumen.crest/"));
            Assert.Equal("example.com", Addresses.Shown("https://example.com/a"));
        }

        [Fact]
        public void ForwardedNamesLeadToTheirSite()
        {
            // The forwarding records cover a capitalised target with a trailing slash, a second
            // name for the same site, a forward to a Pat name and a suspended forward.
            var zone = PatZone.Parse("{\"serial\":" + DateTime.UtcNow.Ticks + ",\"names\":{\"shop.pat\":{\"forward\":\"https://Shop.Example.com/\"}," +
                "\"s.pat\":{\"forward\":\"https://shop.example.com\"},\"loop.pat\":{\"forward\":\"https://lumen.crest\"}," +
                "\"off.pat\":{\"forward\":\"https://off.example.com\",\"suspended\":\"x\"}}}");
            // Forward reads its zone through a static delegate. The finally block puts back a null
            // zone so later tests see no forwards.
            Forward.Zone = () => zone;
            try
            {
                // Site maps a forwarded Pat address to its target, keeping path and query and
                // lowering the host. It gives null for a forward to another Pat name, a suspended
                // name, and an address with user info.
                Assert.Equal("https://shop.example.com/open/x?y", Forward.Site("https://shop.pat/open/x?y"));
                Assert.Null(Forward.Site("https://loop.pat/"));
                Assert.Null(Forward.Site("https://off.pat/"));
                Assert.Null(Forward.Site("https://user@shop.pat/"));
                // Named maps an https target back to its Pat name, s.pat here. An http address
                // gets null.
                Assert.Equal("https://s.pat/a", Forward.Named("https://shop.example.com/a"));
                Assert.Null(Forward.Named("http://shop.example.com/a"));
                // HasName ignores case and a trailing dot. A forwarded name displays without a
                // scheme, and its target counts as Here for navigation.
                Assert.True(Forward.HasName("SHOP.example.com."));
                Assert.True(Forward.IsForwarded("shop.pat"));
                Assert.Equal("shop.pat/a", Addresses.Display("https://shop.pat/a"));
                Assert.Equal(LinkAction.Here, LinkRules.Navigation("https://shop.example.com/", false, false, false, true));
            }
            finally { Forward.Zone = () => null; }
        }

        [Fact]
        public void LinkRulesSortEachAddress()
        {
            Assert.Equal(LinkAction.Here, LinkRules.Navigation("https://lumen.crest/", false, false, false, true));
            Assert.Equal(LinkAction.Here, LinkRules.Navigation("ptls://lumen.crest/", false, false, false, true));
            Assert.Equal(LinkAction.Outside, LinkRules.Navigation("https://example.com/", false, false, false, true));
            Assert.Equal(LinkAction.HereInFlow, LinkRules.Navigation("https://example.com/", true, false, false, true));
            Assert.Equal(LinkAction.HereInFlow, LinkRules.Navigation("https://example.com/", false, true, false, false));
            Assert.Equal(LinkAction.Block, LinkRules.Navigation("http://browser.syteto.invalid/start", false, false, false, true));
            Assert.Equal(LinkAction.Here, LinkRules.Navigation("https://browser.syteto.invalid/start", false, false, false, false));
            Assert.Equal(LinkAction.Block, LinkRules.Navigation("pb://start", false, false, false, true));
            Assert.Equal(LinkAction.Outside, LinkRules.Navigation("MailTo:a@b.c", false, false, false, true));
            Assert.Equal(LinkAction.Block, LinkRules.Navigation("mailto:a@b.c", false, false, false, false));
            Assert.Equal(LinkAction.Here, LinkRules.Navigation("data:text/plain,x", false, false, false, false));
            // A Pat page is blocked when both flags are false. An empty or about:blank window
            // stays in the flow when both are true. An ordinary page with only the second flag set
            // goes outside.
            Assert.Equal(LinkAction.Block, LinkRules.NewWindow("https://lumen.crest/", false, false));
            Assert.Equal(LinkAction.HereInFlow, LinkRules.NewWindow("", true, true));
            Assert.Equal(LinkAction.HereInFlow, LinkRules.NewWindow("about:blank", true, true));
            Assert.Equal(LinkAction.Outside, LinkRules.NewWindow("https://example.com/", false, true));
        }

        [Fact]
        public void StartPageShowsSitesEndingsBookmarksAndUpdate()
        {
            // Takes bookmarks as address/title pairs, the site names, the time of the last check,
            // and a newer release or null.
            string page = Pages.Start(new[] { new KeyValuePair<string, string>("https://lumen.crest/", "") },
                new[] { "search.pat", "lumen.crest", "<b>.pat" }, new DateTime(2026, 1, 2, 9, 5, 0),
                new Updates.Newer { Version = "0.14.0", Url = "https://homepage.example/get" });
            // All three names count, the odd one included, and the check time shows as hours and
            // minutes (09:05).
            Assert.Contains("3 sites · list checked 09:05", page);
            Assert.Contains("<a class=\"card\" href=\"ptls://lumen.crest/\">", page);
            Assert.Contains("Search every site on the Syteto web.", page);
            // Names are HTML-escaped, so <b>.pat shows as text, never as markup.
            Assert.Contains("&lt;b&gt;.pat", page);
            Assert.DoesNotContain("<b>.pat", page);
            Assert.Contains("data-ending=\"crest\"", page);
            Assert.Contains("https://lumen.crest/<span>ptls://lumen.crest/</span>", page);
            Assert.Contains("Syteto Browser 0.14.0 is out", page);
            // Null for every argument still builds a page: 0 sites, not yet checked, and no
            // bookmarks heading. A single name gives the singular "1 site".
            string none = Pages.Start(null, null, null);
            Assert.Contains("1 site", Pages.Start(null, new[] { "a.pat" }, null));
            Assert.Contains("0 sites · list checked not yet", none);
            Assert.DoesNotContain("Bookmarks</h2>", none);
        }

        [Fact]
        public void ErrorPagesTellWhatWentWrong()
        {
            // For nopat, the page offers the same label under the pat ending and a domains.pat
            // search for the full name, never a link back to the failed address.
            string nopat = Pages.Error("nopat", "https://nobody.crest/x");
            Assert.Contains("nobody.crest doesn't lead anywhere yet", nopat);
            Assert.Contains("href=\"ptls://nobody.pat/\"", nopat);
            Assert.DoesNotContain("href=\"ptls://nobody.crest/\"", nopat);
            Assert.Contains("ptls://domains.pat/?q=nobody.crest#results", nopat);
            Assert.Contains("This site's identity didn't check out", Pages.Error("certificate", "https://broken.pat/"));
            Assert.Contains("This page stopped working", Pages.Error("crashed", "https://lumen.crest/"));
            // The third argument is a detail shown in parentheses and HTML-escaped. The page title
            // is the host alone.
            string network = Pages.Error("network", "https://gone.pat/", "Timeout <1>");
            Assert.Contains("gone.pat didn't answer (Timeout &lt;1&gt;)", network);
            Assert.Contains("<title>gone.pat</title>", network);
        }

        [Fact]
        public void UpdatesCompareEachPartAsANumber()
        {
            // Each dot-separated part compares as a number, so 10 beats 9. Equal versions are not
            // newer, and a larger first part wins even with fewer parts (1.0 beats 0.99.99).
            Assert.True(Updates.IsNewer("0.13.10", "0.13.9"));
            Assert.False(Updates.IsNewer("0.13.1", "0.13.1"));
            Assert.False(Updates.IsNewer("0.9", "0.13.1"));
            Assert.True(Updates.IsNewer("1.0", "0.99.99"));
        }
    }
}
