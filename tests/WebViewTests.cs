using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SolteBex;
using Xunit;

namespace Syteto.Tests
{
    // The browser's pages through the WebView2 stand-in (stubs/WebView2) and the stand-in servers,
    // which `bash stubs/servers.sh` starts.
    public class WebViewTests
    {
        [Fact]
        public void APatSiteLoadsAndABrokenChainGetsTheCertificatePage()
        {
            // The browser keeps its files under the user's data folder: a fresh one here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "soltebex-webview-" + Guid.NewGuid().ToString("N")));
            var before = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new BrowserForm(new string[0]))
                {
                    form.Show();
                    WebView2 view = null;
                    Until(() => form.Zones.Zone != null && (view = Views<WebView2>(form).FirstOrDefault(v => v.CoreWebView2 != null)) != null);
                    // The list's arrival reloads the start page, posted just after the list is in; that
                    // runs first, or it would take the place of the page asked for next.
                    Pump(TimeSpan.FromMilliseconds(500));

                    form.OpenHere("https://lumen.crest/");
                    Until(() => form.Store.History.Any(v => v.Url == "https://lumen.crest/"));
                    Assert.Equal("Lumen", form.Store.History[0].Title);

                    // broken.pat's chain ends at a root the browser doesn't hold, so the certificate
                    // page stands in its place and no visit is kept.
                    form.OpenHere("https://broken.pat/");
                    Until(() => Shown(view).Contains("identity didn't check out"));
                    Assert.DoesNotContain(form.Store.History, v => v.Url.Contains("broken.pat"));

                    // A page's script that goes to the search address is not taken as the person's
                    // typing: its fp:// query opens no Fennec page.
                    var scripted = (CoreWebView2NavigationStartingEventArgs)Activator.CreateInstance(typeof(CoreWebView2NavigationStartingEventArgs),
                        BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 999UL, "https://browser.syteto.invalid/go?q=fp%3A%2F%2Fmeadow.pat%2F", false, false, CoreWebView2NavigationKind.NewDocument }, null);
                    ((Delegate)typeof(CoreWebView2).GetField("NavigationStarting", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view.CoreWebView2)).DynamicInvoke(view.CoreWebView2, scripted);
                    Pump(TimeSpan.FromMilliseconds(500));
                    Assert.True(scripted.Cancel);
                    Assert.Empty(Views<FennecView>(form));

                    // A Fennec page's wake-up more than a minute ahead is not told at the capped tick
                    // a minute early: the view waits on. (Made here, on the thread that pumps: Mono's
                    // WinForms posts to the thread that made its first control.)
                    using (var fennec = new FennecView())
                    {
                        var wake = (System.Windows.Forms.Timer)typeof(FennecView).GetField("wake", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fennec);
                        typeof(FennecView).GetMethod("Wake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fennec, new object[] { DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 120000 });
                        Assert.Equal(60000, wake.Interval);
                        typeof(FennecView).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fennec, null);
                        Assert.True(wake.Enabled);
                        Assert.InRange(wake.Interval, 50000, 60000);
                    }
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(before); }
        }

        private static IEnumerable<T> Views<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(c => c is T v ? new[] { v } : Views<T>(c));

        // The page the engine shows from a string (the error pages) comes as a data address.
        private static string Shown(WebView2 view)
        {
            string source = view.CoreWebView2.Source;
            return source.StartsWith("data:text/html;charset=utf-8;base64,")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(source.Substring(source.IndexOf(',') + 1))) : "";
        }

        private static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30)) Pump(TimeSpan.FromMilliseconds(20));
            Assert.True(done());
        }

        private static void Pump(TimeSpan time)
        {
            var clock = Stopwatch.StartNew();
            do { Application.DoEvents(); Thread.Sleep(10); } while (clock.Elapsed < time);
        }
    }
}
