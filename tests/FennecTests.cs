/*
 * Runs the Fennec path end to end. It fetches a page through a local relay, draws it into a
 * bitmap, and finds a link in its semantics. Clicking that link must give a navigate effect, and
 * the target is then fetched. The relay script is started only when nothing already answers on
 * port 7717.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using SolteBex;
using Xunit;

namespace Syteto.Tests
{
    public class FennecTests
    {
        private static bool Listening()
        {
            try { using (new TcpClient("127.0.0.1", 7717)) return true; }
            catch (SocketException) { return false; }
        }

        // The relay stand-in (stubs/fennec/relay.py) on the port the core asks at, started here
        // unless one already answers.
        private static Process Relay()
        {
            // Null tells the test's finally block not to kill a relay it did not start.
            if (Listening()) return null;
            var relay = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Shared.Top(), "stubs", "fennec", "relay.py") + "\"") { UseShellExecute = false });
            // Polls up to 50 times at 100 ms, about five seconds, for the relay to listen. The
            // process is returned even if it never does.
            for (int i = 0; i < 50 && !Listening(); i++) Thread.Sleep(100);
            return relay;
        }

        [Fact]
        public void PageComesAndItsLinkLeadsOn()
        {
            Process relay = Relay();
            try
            {
                var got = Fennec.Fetch("fp://meadow.pat/");
                Assert.True(Fennec.Ok(got), Fennec.Str(got, "error"));
                using (var page = new FennecPage(Convert.FromBase64String(Fennec.Str(got, "body")), 1f))
                using (var frame = new Bitmap(800, 600, PixelFormat.Format32bppPArgb))
                {
                    page.Resize(frame.Width, frame.Height);
                    Assert.Contains(page.Effects(), fx => Fennec.Str(fx, "type") == "view" && Fennec.Str(fx, "title") == "Meadow");
                    Assert.True(page.Draw(frame));
                    var link = page.Semantics().First(n => Fennec.Str(n, "role") == "link" && Fennec.Str(n, "label") == "About this meadow");
                    double[] box = ((List<object>)link["bounds"]).Cast<double>().ToArray();
                    // The centre of the link's bounds, with the bounds read as x, y, width and
                    // height.
                    float x = (float)(box[0] + box[2] / 2), y = (float)(box[1] + box[3] / 2);
                    page.Input(1, x, y);
                    // Of the effects the second input returns, exactly one must be a navigate, and
                    // its url is relative.
                    var go = page.Input(3, x, y).Single(fx => Fennec.Str(fx, "type") == "navigate");
                    Assert.Equal("/about", Fennec.Str(go, "url"));
                    Assert.Equal("fennec", Fennec.Str(go, "to"));
                }
                Assert.True(Fennec.Ok(Fennec.Fetch("fp://meadow.pat/about")));
            }
            finally { if (relay != null) { relay.Kill(); relay.Dispose(); } }
        }
    }
}
