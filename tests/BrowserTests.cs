/*
 * Tests the browser's own parts: its saved tabs, bookmarks and history, its locally made TLS
 * certificate, the together fragment of an address, and a second start handing its addresses to
 * the first. Each test works in a fresh folder from Folder or over a loopback socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SolteBex;
using Xunit;
using static Syteto.Tests.Shared;

namespace Syteto.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void StoreIsKeptAndReadBack()
        {
            string path = Path.Combine(Folder(), "browser.json");
            var store = new Store(path) { Tabs = { "https://lumen.crest/", "fp://garden/" }, CurrentTab = 1 };
            store.ToggleBookmark("https://lumen.crest/", "Lumen");
            store.ToggleBookmark("https://hosted.pat/", "Hosted");
            // A second toggle takes the bookmark off again, so only Lumen is expected to remain.
            store.ToggleBookmark("https://hosted.pat/", "Hosted");
            store.Visited("https://lumen.crest/", "Lumen");
            // The visit is recorded with an empty title and named by Retitle afterwards. The
            // read-back checks it as History[0], the newest visit first.
            store.Visited("https://hosted.pat/", "");
            store.Retitle("https://hosted.pat/", "Hosted");
            store.Save();

            var again = new Store(path);
            Assert.Equal(new[] { "https://lumen.crest/", "fp://garden/" }, again.Tabs);
            Assert.Equal(1, again.CurrentTab);
            Assert.True(again.IsBookmarked("https://lumen.crest/"));
            Assert.Equal(new[] { "Lumen" }, again.Bookmarks.Select(b => b.Title));
            Assert.Equal(new[] { "https://hosted.pat/", "https://lumen.crest/" }, again.History.Select(v => v.Url));
            Assert.Equal("Hosted", again.History[0].Title);
            Assert.True(again.History[0].At >= again.History[1].At);

            // No Save follows these two calls, yet a fresh Store reads both lists as empty, so
            // each call is expected to write the file itself.
            again.RemoveBookmark("https://lumen.crest/");
            again.ClearHistory();
            var cleared = new Store(path);
            Assert.Empty(cleared.Bookmarks);
            Assert.Empty(cleared.History);
        }

        [Fact]
        public async Task LocalIdentityIsMadeOnceAndServesTls()
        {
            string folder = Folder();
            var made = LocalIdentity.Load(folder);
            var loaded = LocalIdentity.Load(folder);
            Assert.Equal(made.RawData, loaded.RawData);
            Assert.True(loaded.HasPrivateKey);

            // KeyHash is expected to be the base64 SHA-256 of the DER-encoded
            // SubjectPublicKeyInfo, rebuilt here with BouncyCastle from the RSA public key.
            var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(loaded.GetRSAPublicKey()));
            using (var sha = SHA256.Create())
                Assert.Equal(Convert.ToBase64String(sha.ComputeHash(spki.GetDerEncoded())), LocalIdentity.KeyHash(loaded));

            // The proxy answers TLS with it, so its key must work for a server here.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which the client reads back from
            // LocalEndpoint.
            listener.Start();
            var server = Task.Run(() =>
            {
                using (var tls = new SslStream(listener.AcceptTcpClient().GetStream()))
                    tls.AuthenticateAsServer(loaded, false, System.Security.Authentication.SslProtocols.None, false);
            });
            // The client accepts any certificate, because this one is self-made, then compares the
            // raw bytes it received with the loaded identity.
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var tls = new SslStream(client.GetStream(), false, (s, c, ch, e) => true))
            {
                tls.AuthenticateAsClient("lumen.crest");
                Assert.Equal(loaded.RawData, tls.RemoteCertificate.GetRawCertData());
            }
            await server;
            listener.Stop();
        }

        [Fact]
        public void TogetherPartIsTakenOffTheAddress()
        {
            (string address, Together together) = Together.From("lumen.crest/#together=red%20fox%22");
            Assert.Equal("lumen.crest/", address);
            // The fragment value is percent-decoded and its quote escaped inside the window.find
            // call. A fragment other than together stays on the address and yields null.
            Assert.Equal("window.find(\"red fox\\\"\", false, false, true);", together.Script());

            (address, together) = Together.From("lumen.crest/#top");
            Assert.Equal("lumen.crest/#top", address);
            Assert.Null(together);
        }

        [Fact]
        public async Task SecondStartHandsItsAddressesToTheFirst()
        {
            var got = new TaskCompletionSource<string[]>();
            Program.Listen(list => got.TrySetResult(list));
            Assert.True(Program.Hand(new[] { "lumen.crest", "fp://garden/" }));
            // Waits at most five seconds for the listener to receive the list.
            Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(5000)));
            Assert.Equal(new[] { "lumen.crest", "fp://garden/" }, await got.Task);
        }
    }
}
