/*
 * Runs the browser's main window, where each tab holds either a WebView2 view or a FennecView, and
 * one shared set of controls (address bar, buttons, tab strip and menu) shows whichever tab is
 * current. The constructor builds the stores, the certificate trust, the local identity and the
 * proxy, and starts background refreshes. OnLoad then creates the single WebView2 environment,
 * restores saved tabs, and opens the start-up addresses plus any queued through OpenAddresses.
 * Every WebView2 tab is wired to handlers that sort each navigation into opening here, in a Fennec
 * tab, in another program or not at all, and that check certificates of Syteto names. Sync copies
 * the current tab's state into the chrome after each event, and NewTab returns null until the
 * environment exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Syteto.Pat;

namespace SolteBex
{
    /// <summary>
    /// The whole browser: the SYTETO bar, the tabs, the wordmark, and one WebView2 per
    /// tab. Every *.pat page arrives through <see cref="PatProxy"/> — WebView2 is told so
    /// at creation — and is checked against the certificate Syteto signed it with.
    /// </summary>
    internal sealed class BrowserForm : Form
    {
        /// <summary>
        /// Appended to every WebView2 tab's user agent and passed to the update check. It is also
        /// compared with a found update's version before the start page offers that update.
        /// </summary>
        public const string Version = "0.13.1";
        internal const string AppName = "SolteBex";
        /// <summary>
        /// The address box shows Placeholder at rest and PlaceholderEditing while it has focus; the
        /// focus handlers in the constructor swap between them.
        /// </summary>
        private const string Placeholder = "Search, or type a domain";
        private const string PlaceholderEditing = "Search the Syteto web, or type an address";

        /// <summary>
        /// Holds the saved tabs and selected index, bookmarks, visited titles and the last update
        /// result. It is written when the window closes and after an update check.
        /// </summary>
        public readonly Store Store = new Store(Path.Combine(Shell.DataFolder, "browser.json"));
        /// <summary>
        /// Zone may be null before the first refresh. A LastChecked of DateTime.MinValue is read as
        /// never checked by the start page and by NetworkLine.
        /// </summary>
        public readonly PatZoneStore Zones = new PatZoneStore(Path.Combine(Shell.DataFolder, "pat"),
            "https://zone.example/v1/zone");

        /// <summary>
        /// Verifies certificate chains for Syteto names that are not this computer's own
        /// certificate, against the two roots loaded in the constructor and the current zone.
        /// </summary>
        private readonly PatTrust trust;
        private readonly PatProxy proxy;
        /// <summary>
        /// This computer's own certificate. Its raw bytes are compared with a server's certificate
        /// in OnCertificateError, and its key hash is handed to WebView2 when the environment is
        /// created.
        /// </summary>
        private readonly X509Certificate2 local;
        /// <summary>
        /// Null until OnLoad's CreateAsync succeeds. NewTab, OpenAddress and OnOwnPage all return
        /// early while it is null.
        /// </summary>
        private CoreWebView2Environment env;
        private readonly List<Tab> tabs = new List<Tab>();
        /// <summary>
        /// The tab the chrome reflects. Sync updates every tab's button but changes the toolbar
        /// only for this one.
        /// </summary>
        private Tab current;
        private readonly string[] firstArgs;

        private readonly ThrobberButton logo;
        private readonly IconButton back, forward, reload, star, downloads, newTab;
        private readonly IconButton lockIcon;
        private readonly EndingChip chip;
        private readonly AddressBox address;
        private readonly Panel top;
        private readonly Panel strip;
        private readonly Panel content;
        private readonly Panel progress;
        private readonly FindStrip find;
        private readonly SytetoMenu menu;
        private readonly ToolTip tips = new ToolTip();
        private readonly Wordmark wordmark = new Wordmark();
        private readonly FlowStrip flow = new FlowStrip { Dock = DockStyle.Top, Visible = false };
        private readonly Toast toast = new Toast();
        /// <summary>
        /// When the menu last closed, read by ToggleMenu's grace period; DateTime.MinValue means it
        /// has never closed.
        /// </summary>
        private DateTime menuClosedAt = DateTime.MinValue;

        /// <summary>
        /// Addresses that OpenAddresses receives before OnLoad has finished go here. Both sides
        /// take the lock on this list, so an address is either queued before OnLoad drains it or
        /// handled after started is set; none is lost or opened twice.
        /// </summary>
        private readonly List<string> waiting = new List<string>();
        private bool started;

        public BrowserForm(string[] args)
        {
            // Kept until OnLoad, because no tab can open before the WebView2 environment exists.
            firstArgs = args;
            // Passed as a delegate rather than a value, so Forward always reads the zone as it is
            // now, including after each background refresh.
            Forward.Zone = () => Zones.Zone;
            // Stores the desktop's horizontal DPI over 96 (for example, 144 DPI gives 1.5) before
            // any control below is sized.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) C.Scale = g.DpiX / 96f;
            C.LoadFonts();
            // The fonts are handed to Pages as base64 text.
            Pages.FontRegular = Resource64("assets/fonts/chakra_petch_regular.ttf");
            Pages.FontSemibold = Resource64("assets/fonts/chakra_petch_semibold.ttf");
            trust = new PatTrust(ResourceText("pat_root.pem"), ResourceText("syteto_root.pem"));
            local = LocalIdentity.Load(Path.Combine(Shell.DataFolder, "pat", "local"));
            // Started here, before OnLoad, because OnLoad passes its PacUrl to the WebView2
            // environment.
            proxy = new PatProxy(Zones, local).Start();
            // Runs at most one check per Updates.Every since the stored time. The result and the
            // time are stored on the UI thread. If the window handle doesn't exist yet, or the
            // check throws, nothing is stored and the next start checks again.
            if (DateTime.UtcNow - Store.UpdateChecked > Updates.Every)
                Task.Run(() =>
                {
                    try
                    {
                        var found = Updates.Check(Version);
                        if (IsHandleCreated)
                            BeginInvoke(new Action(() => { Store.Update = found; Store.UpdateChecked = DateTime.UtcNow; Store.Save(); }));
                    }
                    catch (Exception) { }
                });
            // Fetches the list again every ten minutes and reloads the start pages the
            // first time it arrives and whenever it has changed since.
            Task.Run(async () =>
            {
                // first stays true until a refresh succeeds, so a failed first attempt still leads
                // to a reload on the first success. Afterwards only a changed Serial reloads, and
                // before is read ahead of Refresh so the comparison is with the list that was in
                // place.
                bool first = true;
                for (; ; )
                {
                    long? before = Zones.Zone?.Serial;
                    if (Zones.Refresh() && (first || Zones.Zone?.Serial != before))
                    {
                        first = false;
                        if (IsHandleCreated) BeginInvoke(new Action(RefreshStartPages));
                    }
                    await Task.Delay(TimeSpan.FromMinutes(10));
                }
            });
            // Start pages are reloaded once warming finishes. WithFennecSites skips the Fennec
            // section while Fennec isn't Ready, so the reload lets it add the section. If warming
            // throws, nothing is reloaded.
            if (Fennec.On)
                Task.Run(() =>
                {
                    try { Fennec.Warm(); }
                    catch (Exception) { return; }
                    if (IsHandleCreated) BeginInvoke(new Action(RefreshStartPages));
                });

            Text = AppName;
            using (var stream = C.Resource("app.ico")) Icon = new Icon(stream);
            BackColor = C.Void;
            ForeColor = C.Ink;
            Font = C.Font(14);
            KeyPreview = true;

            var screen = Screen.PrimaryScreen.WorkingArea;
            // Takes the smaller of the design size and nine tenths of the primary screen's working
            // area, using integer division. For example, a 1366 by 728 area with C.S(1240) at 1240
            // and C.S(840) at 840 gives 1229 by 655.
            Size = new Size(Math.Min(C.S(1240), screen.Width * 9 / 10), Math.Min(C.S(840), screen.Height * 9 / 10));
            MinimumSize = new Size(C.S(560), C.S(400));
            StartPosition = FormStartPosition.CenterScreen;

            logo = new ThrobberButton(tips);
            logo.Click += (s, e) => ToggleMenu();

            back = Button("arrow-left", "Back (Alt+Left)", () => GoBack());
            forward = Button("arrow-right", "Forward (Alt+Right)", () => GoForward());
            reload = Button("refresh", "Reload (F5)", () => Reload());
            star = Button("star", "Bookmark (Ctrl+D)", () => ToggleBookmark());
            downloads = Button("download", "Downloads (Ctrl+J)", () => ShowDownloads());
            newTab = Button("plus", "New tab (Ctrl+T)", () => NewTab());
            // No Click handler is attached, so this icon shows the default cursor and takes no tab
            // stop; Sync decides when it is visible.
            lockIcon = new IconButton("lock", "Secure connection", tips, 18)
                { Cursor = Cursors.Default, Visible = false, TabStop = false };

            chip = new EndingChip(tips) { Visible = false };
            address = new AddressBox { Placeholder = Placeholder };
            // Enter and Escape in the box go to AddressKey. Focus shows the full address for
            // editing. Losing focus restores the resting placeholder and lets Sync rewrite the
            // text from the current tab, which drops an edit that was never submitted.
            address.Text_.KeyDown += AddressKey;
            address.Text_.GotFocus += (s, e) => EditAddress();
            address.Text_.LostFocus += (s, e) => { address.Placeholder = Placeholder; Sync(current); };

            top = new Panel { Dock = DockStyle.Top, BackColor = C.Surface };
            // Positions inside the bar come from LayoutTop, which runs on every resize of the bar.
            top.Controls.AddRange(new Control[] { logo, back, forward, reload, chip, lockIcon, address, star, downloads });
            top.Resize += (s, e) => LayoutTop();

            strip = new Panel { Dock = DockStyle.Top, BackColor = C.Void };
            strip.Controls.AddRange(new Control[] { newTab, wordmark });
            strip.Resize += (s, e) => LayoutStrip();
            // Draws a one-pixel line along the strip's bottom edge on each paint.
            strip.Paint += (s, e) =>
            {
                using (var pen = new Pen(C.Line))
                    e.Graphics.DrawLine(pen, 0, strip.Height - 1, strip.Width, strip.Height - 1);
            };

            flow.Back.Click += (s, e) => LeaveFlow();

            find = new FindStrip(tips) { Dock = DockStyle.Top, Visible = false };
            // Typing searches the Fennec page again with step 0. Enter steps forward, Shift+Enter
            // steps back and Escape closes the strip; each of these keys is suppressed so the box
            // itself doesn't react.
            find.Box.Text_.TextChanged += (s, e) => FindFennec(0);
            find.Box.Text_.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { FindFennec(e.Shift ? -1 : 1); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { EndFind(); e.SuppressKeyPress = true; }
            };
            find.Previous.Click += (s, e) => FindFennec(-1);
            find.Next.Click += (s, e) => FindFennec(1);
            find.Close.Click += (s, e) => EndFind();

            progress = new Panel { Dock = DockStyle.Top, BackColor = C.Void };
            content = new Panel { Dock = DockStyle.Fill, BackColor = C.Void };

            // The toast sits inside the content panel with the tab views, and Select brings it
            // back to the front whenever a tab is shown.
            content.Controls.Add(toast);
            // Top-docked controls are laid out starting from the last one added. So top ends up
            // highest, with strip, flow, find and progress beneath it, and content fills what
            // remains.
            Controls.Add(content);
            Controls.Add(progress);
            Controls.Add(find);
            Controls.Add(flow);
            Controls.Add(strip);
            Controls.Add(top);

            // ZoomNow reads the current view's zoom as a percentage (for example, 1.21 gives
            // "121%"), and gives "100%" when the current tab has no View.
            menu = new SytetoMenu(Version, MenuAction)
            {
                ZoomNow = () => current?.View != null ? string.Format("{0}%", Math.Round(current.View.ZoomFactor * 100)) : "100%",
                NetworkNow = NetworkLine,
            };
            // Closed records the time that ToggleMenu's grace period measures from.
            menu.Opened += (s, e) => logo.Open = true;
            menu.Closed += (s, e) => { logo.Open = false; menuClosedAt = DateTime.UtcNow; };

            // Sizes and lays out all the controls created above from the current scale.
            Rescale();
        }

        /// <summary>
        /// Reads a whole resource into memory and returns it as base64 text.
        /// </summary>
        private static string Resource64(string name)
        {
            using (var stream = C.Resource(name))
            using (var mem = new MemoryStream())
            {
                stream.CopyTo(mem);
                return Convert.ToBase64String(mem.ToArray());
            }
        }

        private static string ResourceText(string name)
        {
            using (var stream = C.Resource(name))
                return new StreamReader(stream).ReadToEnd();
        }

        private IconButton Button(string glyph, string tip, Action click)
        {
            var b = new IconButton(glyph, tip, tips, 20);
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Applies every size from the current scale, then runs both layouts and Sync so the chip,
        /// lock and address box are placed again. The constructor calls it once, and FollowDpi
        /// calls it whenever the scale changes.
        /// </summary>
        private void Rescale()
        {
            Font = C.Font(14);
            top.Height = C.S(56);
            strip.Height = C.S(44);
            // Math.Max keeps the progress bar at least one pixel high, whatever C.S(2) returns.
            progress.Height = Math.Max(1, C.S(2));
            logo.Size = new Size(C.S(48), C.S(40));
            foreach (var b in new[] { back, forward, reload, star, downloads, newTab })
                b.Size = new Size(C.S(36), C.S(36));
            lockIcon.Size = new Size(C.S(30), C.S(36));
            chip.Font = C.Font(13, FontStyle.Bold);
            chip.Height = C.S(36);
            address.Height = C.S(40);
            address.Rescale();
            wordmark.Rescale();
            flow.Rescale();
            find.Rescale();
            menu.Rescale();
            foreach (var t in tabs) t.Button.Font = C.Font(13);
            MinimumSize = new Size(C.S(560), C.S(400));
            LayoutTop();
            LayoutStrip();
            Sync(current);
        }

        /// <summary>
        /// The title bar colour needs the window handle, so it is set here rather than in the
        /// constructor.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            C.DarkTitleBar(Handle, C.Surface);
            // Mono's Windows Forms has no DeviceDpi or DpiChanged, so only Windows follows the monitor.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) FollowDpi();
        }

        private void FollowDpi()
        {
            // Moved to a monitor of a different scale: WebView2 follows on its own, so
            // the chrome has to be measured again.
            float now = DeviceDpi / 96f;
            // The scale set in the constructor comes from the desktop. With, for example,
            // DeviceDpi 120 against a stored 1.0, the 0.25 gap exceeds 0.01 and the chrome is
            // rescaled at once. The tolerance keeps float noise from forcing a rescale.
            if (Math.Abs(now - C.Scale) > 0.01f) { C.Scale = now; Rescale(); }
            // The handler closes over a local, so it lands in a class of its own: Mono can't load a
            // BrowserForm method that names DpiChangedEventArgs, and its stack traces load them all.
            var form = this;
            DpiChanged += (s, e) => { C.Scale = e.DeviceDpiNew / 96f; form.Rescale(); };
        }

        /// <summary>
        /// This is async void, so failures are caught inside rather than thrown out of it. The
        /// order matters: environment first, then restored tabs, then start-up addresses, then
        /// queued ones, and a blank tab only if nothing opened.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LayoutTop();
            try
            {
                // The PAC URL routes the engine's requests through the local proxy. The SPKI list
                // lets the engine accept the certificate whose key hash matches this computer's
                // own identity.
                env = await CoreWebView2Environment.CreateAsync(null,
                    userDataFolder: Path.Combine(Shell.DataFolder, "WebView2"),
                    options: new CoreWebView2EnvironmentOptions(
                        "--proxy-pac-url=" + proxy.PacUrl +
                        " --ignore-certificate-errors-spki-list=" + LocalIdentity.KeyHash(local)));
            }
            catch (Exception)
            {
                // No tab can exist without an environment, so the window closes rather than stay
                // empty.
                MessageBox.Show(this,
                    "The web engine (Microsoft Edge WebView2) didn't start. Restarting the computer usually helps; if " +
                    "it doesn't, install the WebView2 Runtime again from Microsoft.", AppName);
                Close();
                return;
            }

            try
            {
                // Restored tabs are opened unselected and in saved order. NewTab and NewFennecTab
                // still select the first one, because current is null at that point.
                foreach (var saved in Store.Tabs)
                    if (saved.StartsWith("fp://", StringComparison.Ordinal)) NewFennecTab(saved, false);
                    else if (PatNames.IsPat(Addresses.HostOf(saved))) await NewTab(saved, false);
                // Restored tabs can be fewer than saved ones, because saved entries that are
                // neither Fennec nor Syteto are skipped. The saved index is clamped, e.g. index
                // 5 with 3 tabs selects tabs[2].
                if (tabs.Count > 0) Select(tabs[Math.Max(0, Math.Min(Store.CurrentTab, tabs.Count - 1))]);

                bool any = false;
                // any becomes true when at least one address opened in this browser. In that case
                // focus stays where that opening put it instead of moving to the page.
                foreach (var a in firstArgs) any |= await OpenAddress(a);
                string[] second;
                // Setting started under the lock ends queueing. Later calls to OpenAddresses open
                // their addresses directly, and whatever was queued until now is taken out here.
                lock (waiting) { started = true; second = waiting.ToArray(); waiting.Clear(); }
                foreach (var a in second) any |= await OpenAddress(a);

                // With no tab at all, a blank one opens with the address box focused.
                if (tabs.Count == 0) await NewTab(); else if (!any && current != null) current.Page.Focus();
            }
            catch (Exception)
            {
                // NewTab and navigation report their own trouble; whatever escaped this far
                // must not leave an exception escaping an async void.
                MessageBox.Show(this, "A tab couldn't open. Try again in a moment.", AppName);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only Fennec tabs with an address, and error-free http(s) pages on Syteto names,
            // are kept for next time. Start pages, error pages and clearnet pages are dropped.
            var saved = tabs.Where(t => t.Fennec != null ? t.Fennec.Url.Length > 0
                : t.ErrorFor == null && t.Shown.StartsWith("http", StringComparison.Ordinal) &&
                  PatNames.IsPat(Addresses.HostOf(t.Shown)))
                .ToList();
            Store.Tabs = saved.Select(t => t.Fennec != null ? t.Fennec.Url : t.Shown).ToList();
            Fennec.Save();
            // IndexOf returns -1 when the current tab isn't among those kept, and that becomes 0.
            // For example, with a start tab current and two pages saved, the first page is
            // selected next time.
            Store.CurrentTab = Math.Max(0, saved.IndexOf(current));
            Store.Save();
            proxy.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The tab is inserted and selected before its WebView2 is ready, so the button shows at
        /// once. Wire waits until EnsureCoreWebView2Async has finished. A popup is left blank,
        /// since OnNewWindow hands its Core to the engine to fill.
        /// </summary>
        private async Task<Tab> NewTab(string url = null, bool select = true, Tab opener = null, bool popup = false)
        {
            if (env == null) return null;
            var tab = new Tab
            {
                View = new WebView2 { Dock = DockStyle.Fill, Visible = false, DefaultBackgroundColor = C.Void },
                Popup = popup,
            };
            tab.Button = new TabButton { Text = "New tab" };
            tab.Button.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Select(tab); };
            tab.Button.CloseClicked += (s, e) => BeginInvoke(new Action(() => CloseTab(tab)));
            // A tab with an opener goes right after it: with [A, B, C] and opener B the index is
            // 2, giving [A, B, new, C]. Otherwise it goes last.
            tabs.Insert(opener != null ? tabs.IndexOf(opener) + 1 : tabs.Count, tab);
            content.Controls.Add(tab.View);
            strip.Controls.Add(tab.Button);
            LayoutStrip();
            if (select || current == null) Select(tab);
            await tab.View.EnsureCoreWebView2Async(env);
            Wire(tab);
            if (url != null) tab.Core.Navigate(url);
            else if (!popup) ShowStart(tab);

            // Only a blank tab the person asked for takes the address box focus.
            if (select && url == null && !popup) FocusAddress();
            return tab;
        }

        /// <summary>
        /// Connects one tab's WebView2 events to the form's handlers, each closing over the tab.
        /// Requests under Pages.Base are answered by OnOwnPage instead of the network.
        /// </summary>
        private void Wire(Tab tab)
        {
            CoreWebView2 core = tab.Core;
            core.Settings.AreDevToolsEnabled = false;
            // The user agent gets the app name and version appended, so it ends in
            // "SolteBex/0.13.1".
            core.Settings.UserAgent += " " + AppName + "/" + Version;
            core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;

            core.AddWebResourceRequestedFilter(Pages.Base + "*",
                CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) => OnOwnPage(e);

            core.NavigationStarting += (s, e) => OnNavigationStarting(tab, e);
            core.LaunchingExternalUriScheme += (s, e) => OnExternalScheme(tab, e);
            core.NewWindowRequested += (s, e) => OnNewWindow(tab, e);
            core.ServerCertificateErrorDetected += (s, e) => OnCertificateError(e);
            core.ContentLoading += (s, e) => OnContentLoading(tab);
            core.NavigationCompleted += (s, e) => OnNavigationCompleted(tab, e);
            core.SourceChanged += (s, e) => Sync(tab);
            core.HistoryChanged += (s, e) => Sync(tab);
            core.DocumentTitleChanged += (s, e) =>
            {
                Sync(tab);
                // Titles are stored only for error-free Syteto pages.
                if (tab.ErrorFor == null && IsPatPage(tab.Shown)) Store.Retitle(tab.Shown, core.DocumentTitle);
            };
            // Closing is posted to run after the event returns, so the view is not disposed while
            // it is still raising the event.
            core.WindowCloseRequested += (s, e) => BeginInvoke(new Action(() => CloseTab(tab)));
            core.ProcessFailed += (s, e) => OnCrash(tab, e);
        }

        /// <summary>
        /// Ignores null. Switching to a different tab closes an open find strip, then shows only
        /// this tab's page and marks only its button as selected.
        /// </summary>
        private void Select(Tab tab)
        {
            if (tab == null) return;
            if (!ReferenceEquals(tab, current) && find.Visible) EndFind();
            current = tab;
            foreach (var t in tabs)
            {
                t.Page.Visible = ReferenceEquals(t, tab);
                t.Button.Selected = ReferenceEquals(t, tab);
                t.Button.Invalidate();
            }
            toast.BringToFront();
            Sync(tab);
        }

        /// <summary>
        /// Removing the tab from tabs first means a second close of the same tab, from both its
        /// button and a script for example, does nothing. Closing the last tab closes the window.
        /// Closing the current tab selects the tab now at the same index, or the new last one:
        /// closing index 3 of four selects index 2.
        /// </summary>
        private void CloseTab(Tab tab)
        {
            int i = tabs.IndexOf(tab);
            if (i < 0) return;
            tabs.RemoveAt(i);
            strip.Controls.Remove(tab.Button);
            content.Controls.Remove(tab.Page);
            tab.Page.Dispose();
            tab.Button.Dispose();
            if (tabs.Count == 0) { Close(); return; }
            if (ReferenceEquals(current, tab)) Select(tabs[Math.Min(i, tabs.Count - 1)]);
            LayoutStrip();
        }

        private void ShowStart(Tab tab) => tab.Core?.Navigate(Pages.StartUrl);

        /// <summary>
        /// Works like NewTab, but the FennecView is ready at once, so the tab is created and
        /// navigated synchronously. The view reports changes to Sync, links off Fennec to
        /// FennecLeaves, notes to the toast and downloads to FennecDownload. Returns null when
        /// Fennec is off.
        /// </summary>
        private Tab NewFennecTab(string url, bool select = true, Tab opener = null)
        {
            if (!Fennec.On) { Say("Fennec pages are off. Settings turns them on."); return null; }
            var view = new FennecView { Dock = DockStyle.Fill, Visible = false };
            var tab = new Tab { Fennec = view };
            view.Changed += v => Sync(tab);
            view.LeaveTo = u => FennecLeaves(tab, u);
            view.Note = Say;
            view.Download = FennecDownload;
            tab.Button = new TabButton { Text = Fennec.Short(url) };
            tab.Button.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Select(tab); };
            tab.Button.CloseClicked += (s, e) => BeginInvoke(new Action(() => CloseTab(tab)));
            tabs.Insert(opener != null ? tabs.IndexOf(opener) + 1 : tabs.Count, tab);
            content.Controls.Add(view);
            strip.Controls.Add(tab.Button);
            LayoutStrip();
            if (select || current == null) Select(tab);
            view.Navigate(url);
            if (select) view.Focus();
            return tab;
        }

        /// <summary>
        /// Downloads are handed off first. A current Fennec tab is reused. Otherwise a new Fennec
        /// tab opens after the current one, and a current tab that was on the start page is then
        /// closed, so the new tab takes its place.
        /// </summary>
        private void OpenFennec(string url)
        {
            if (Fennec.IsDownload(url)) { FennecDownload(url); return; }
            if (!Fennec.On) { Say("Fennec pages are off. Settings turns them on."); return; }
            if (current?.Fennec != null) { current.Fennec.Navigate(url); current.Fennec.Focus(); return; }
            // Taken before NewFennecTab, because that call makes the new tab current.
            Tab fresh = ShowingStart(current) ? current : null;
            if (NewFennecTab(url, true, current) != null && fresh != null) CloseTab(fresh);
        }

        /// <summary>
        /// Called from a WebView2 tab's events. That tab is replaced only if it is both current and
        /// on the start page; otherwise the Fennec page opens in a new tab right after it.
        /// </summary>
        private void OpenFennecAfter(Tab tab, string url)
        {
            if (Fennec.IsDownload(url)) { FennecDownload(url); return; }
            if (ShowingStart(tab) && ReferenceEquals(tab, current)) OpenFennec(url);
            else NewFennecTab(url, true, tab);
        }

        /// <summary>
        /// ptls, ptl and pat addresses go through Addresses.Engine, and http and https pass
        /// unchanged. Any other scheme only raises a toast. The result opens in a new tab after the
        /// Fennec tab, or outside.
        /// </summary>
        private void FennecLeaves(Tab tab, string url)
        {
            string scheme = Scheme(url);
            string target = scheme == "ptls" || scheme == "ptl" || scheme == "pat" ? Addresses.Engine(url)
                : scheme == "http" || scheme == "https" ? url : null;
            if (target == null) { Say("That link leads nowhere: " + url); return; }
            HereOrOutside(target, () => NewTab(target, opener: tab));
        }

        /// <summary>
        /// The file name comes from the path with the query dropped: "/files/a.zip?v=2" gives
        /// "a.zip", and "/" gives "download". The transfer runs off the UI thread into a
        /// dot-prefixed part file, which is deleted on failure or moved to a free name on success.
        /// The outcome line is logged and then shown on the UI thread.
        /// </summary>
        private void FennecDownload(string url)
        {
            if (!Fennec.On) { Say("Fennec pages are off. Settings turns them on."); return; }
            var parsed = Fennec.Split(url.Split('#')[0]);
            string path = parsed?.Path ?? "/";
            string name = Path.GetFileName(path.Split('?')[0]);
            if (string.IsNullOrEmpty(name)) name = "download";
            Say("Downloading " + name + " over Fennec");
            Task.Run(() =>
            {
                string line;
                try
                {
                    Directory.CreateDirectory(DownloadsFolder);
                    string part = Path.Combine(DownloadsFolder, "." + name + ".fennec-part");
                    var got = Fennec.Download(url, part);
                    if (!Fennec.Ok(got))
                    {
                        try { File.Delete(part); } catch (Exception) { }
                        string why = Fennec.Str(got, "error");
                        line = name + " didn't download: " + (why.Length > 0 ? why : "the site answered " + Fennec.Num(got, "status"));
                    }
                    else
                    {
                        string target = Path.Combine(DownloadsFolder, name);
                        // An existing file is never overwritten: with "a.zip" taken, the next name
                        // tried is "a (2).zip", then "a (3).zip", and so on.
                        for (int n = 2; File.Exists(target); n++)
                            target = Path.Combine(DownloadsFolder,
                                Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
                        File.Move(part, target);
                        line = "Downloaded " + Path.GetFileName(target) + ", SHA-256 checked against its page";
                    }
                }
                catch (Exception e) { line = name + " didn't download: " + e.Message; }
                Fennec.Log("download " + url.Split('#')[0] + ": " + line);
                // If the window is gone by then, the line is only logged.
                if (IsHandleCreated) BeginInvoke(new Action(() => Say(line)));
            });
        }

        private static string DownloadsFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// A WebView2 tab opens the engine's download dialog. A Fennec tab, or no tab, opens the
        /// Downloads folder in Explorer, and a failure to start it is ignored.
        /// </summary>
        private void ShowDownloads()
        {
            if (current?.Core != null) { current.Core.OpenDefaultDownloadDialog(); return; }
            try { Process.Start("explorer.exe", "\"" + DownloadsFolder + "\""); } catch (Exception) { }
        }

        private void GoBack()
        {
            if (current?.Fennec != null) { current.Fennec.GoBack(); return; }
            current?.Core?.GoBack();
        }

        private void GoForward()
        {
            if (current?.Fennec != null) { current.Fennec.GoForward(); return; }
            current?.Core?.GoForward();
        }

        /// <summary>
        /// Adds a Fennec section to the start page HTML. Nothing changes when Fennec is off, isn't
        /// ready, fails to list its sites or has none, or when the anchor text is missing. Each
        /// name is HTML-encoded in both the link and the label, and the count reads "1 site" or,
        /// for example, "3 sites".
        /// </summary>
        private string WithFennecSites(string html)
        {
            if (!Fennec.On) return html;
            if (!Fennec.Ready) { Fennec.Log("start page: the core isn't in yet"); return html; }
            string[] sites;
            try { sites = Fennec.Sites(); }
            catch (Exception) { return html; }
            Fennec.Log("start page: " + sites.Length + " Fennec sites");
            if (sites.Length == 0) return html;
            string cards = string.Concat(sites.Select(n =>
                "<a class=\"card\" href=\"fp://" + WebUtility.HtmlEncode(n) + "/\"><span class=\"name\"><span class=\"ending\">fp</span>" +
                WebUtility.HtmlEncode(n) + "</span></a>"));
            string section = "<section style=\"display:flex;flex-direction:column;gap:14px\"><div class=\"row\"><h2>On Fennec</h2>" +
                "<span class=\"subtle\">" + sites.Length + " " + (sites.Length == 1 ? "site" : "sites") +
                "</span></div><div class=\"cards\">" + cards + "</div></section>";
            // The start page is one long string, so the new section goes in where it opens.
            const string anchor = "<section style=\"display:flex;flex-direction:column;gap:14px\"><div class=\"row\"><h2>On the Syteto web</h2>";
            int at = html.IndexOf(anchor, StringComparison.Ordinal);
            // The section goes in just before the Syteto web section, so it appears above it.
            return at >= 0 ? html.Insert(at, section) : html;
        }

        /// <summary>
        /// The Fennec counterpart of Sync: the button always updates, and the rest only for the
        /// current tab.
        /// </summary>
        private void SyncFennec(Tab tab)
        {
            var v = tab.Fennec;
            tab.Button.Text = v.Title.Length > 0 ? v.Title : Fennec.Short(v.Url);
            tab.Button.Loading = v.Loading;
            tab.Button.Invalidate();
            if (!ReferenceEquals(tab, current)) return;
            if (!address.Text_.Focused) address.Text_.Text = Fennec.Short(v.Url);
            if (find.Visible) find.Count(v.FindAt, v.FindCount);
            // The chip shows "fp" for a live page and "saved" for a stored copy, and is hidden in
            // any other state.
            chip.Visible = v.State == "live" || v.State == "saved";
            if (chip.Visible) chip.Label = v.State == "live" ? "fp" : "saved";
            tips.SetToolTip(chip, v.State == "live"
                ? "Fennec: sealed all the way to the site"
                : "A saved copy, signed by its site");
            lockIcon.Visible = false;
            // Bookmarks hold Syteto pages only, so the star is disabled and the lock hidden.
            star.Enabled = false; star.Tint = C.Ink;
            back.Enabled = v.CanGoBack; forward.Enabled = v.CanGoForward;
            reload.Glyph = v.Loading ? "stop" : "refresh";
            tips.SetToolTip(reload, v.Loading ? "Stop" : "Reload (F5)");
            progress.BackColor = v.Loading ? C.Accent : C.Void;
            logo.Spin(v.Loading);
            bool saved = v.State == "saved";
            // The flow strip is reused to explain a saved copy. Its "Try again" button runs
            // LeaveFlow, which reloads the Fennec view.
            if (saved)
                flow.ShowText(v.SiteName + " can't be reached now. This is the copy it signed on " +
                    Fennec.When(v.SignedAt) + ", kept on this computer on " + Fennec.When(v.SavedAt) + ".", "Try again");
            if (flow.Visible != saved) flow.Visible = saved;
            Text = v.Title.Length > 0 ? v.Title + " · " + AppName : AppName;
            LayoutTop();
        }

        /// <summary>
        /// ErrorFor keeps the failed address for Reload and the chrome. ErrorLoading tells the next
        /// OnContentLoading that the arriving content is this error page, so it keeps ErrorFor
        /// instead of clearing it.
        /// </summary>
        private void ShowError(Tab tab, string kind, string uri, string detail = "")
        {
            tab.ErrorFor = uri;
            tab.ErrorLoading = true;
            tab.Core.NavigateToString(Pages.Error(kind, uri, detail));
            Sync(tab);
        }

        /// <summary>
        /// Serves the built-in pages, answering only requests whose host is Pages.Host. /start is
        /// rebuilt on every request from bookmarks, the zone's sites, the last check time, and an
        /// update only if it is newer than this version. /assets/ paths without ".." come from
        /// resources. Anything else, or a missing resource, gets a 404.
        /// </summary>
        private void OnOwnPage(CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (env == null || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri uri) ||
                uri.Host != Pages.Host) return;

            byte[] body = null;
            string type = "text/html; charset=utf-8";
            string path = uri.AbsolutePath;
            if (path == "/start")
                body = Encoding.UTF8.GetBytes(WithFennecSites(Pages.Start(
                    Store.Bookmarks.Select(b => new KeyValuePair<string, string>(b.Url, b.Title)),
                    Zones.Zone?.Sites, Zones.LastChecked == DateTime.MinValue ? null : Zones.LastChecked.ToLocalTime(),
                    Store.Update != null && Updates.IsNewer(Store.Update.Version, Version) ? Store.Update : null)));
            else if (path.StartsWith("/assets/", StringComparison.Ordinal) && !path.Contains(".."))
            {
                using (var stream = C.Resource(path.Substring(1)))
                {
                    if (stream != null)
                    {
                        using (var mem = new MemoryStream())
                        {
                            stream.CopyTo(mem);
                            body = mem.ToArray();
                        }
                        type = path.EndsWith(".png", StringComparison.Ordinal) ? "image/png"
                            : path.EndsWith(".ttf", StringComparison.Ordinal) ? "font/ttf" : "application/octet-stream";
                    }
                }
            }
            // no-store makes each reload rebuild the start page, and nosniff keeps the engine to
            // the stated type.
            e.Response = env.CreateWebResourceResponse(body == null ? null : new MemoryStream(body),
                body == null ? 404 : 200, body == null ? "Not Found" : "OK",
                "Content-Type: " + type + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
        }

        /// <summary>
        /// Only https addresses on Syteto names count, so plain http ones get no bookmark, history
        /// entry or title record.
        /// </summary>
        private static bool IsPatPage(string uri) =>
            uri.StartsWith("https:", StringComparison.OrdinalIgnoreCase) && PatNames.IsPat(Addresses.HostOf(uri));

        private static string Scheme(string uri)
        {
            int colon = uri.IndexOf(':');
            return colon <= 0 ? "" : uri.Substring(0, colon).ToLowerInvariant();
        }

        private void Outside(string uri)
        {
            if (!Shell.OpenOutside(uri)) Say("No browser on this PC can open " + Addresses.HostOf(uri));
        }

        /// <summary>
        /// Pulls the q parameter out of a go address: "...?q=hello+world%21&amp;x=1" gives "hello
        /// world!". A missing q, or unescaping that throws, gives "".
        /// </summary>
        private static string Typed(string uri)
        {
            int at = uri.IndexOf("?q=", StringComparison.Ordinal);
            if (at < 0) at = uri.IndexOf("&q=", StringComparison.Ordinal);
            if (at < 0) return "";
            string v = uri.Substring(at + 3);
            int cut = v.IndexOfAny(new[] { '&', '#' });
            if (cut >= 0) v = v.Substring(0, cut);
            try { return Uri.UnescapeDataString(v.Replace('+', ' ')); } catch (Exception) { return ""; }
        }

        /// <summary>
        /// Checks run in this order: go addresses, fp links, engine addresses, clearnet addresses
        /// that Forward maps to a site, then LinkRules. Work that changes tabs is posted with
        /// BeginInvoke so it runs after the event. The tab is marked loading only for a navigation
        /// that is left to run.
        /// </summary>
        private void OnNavigationStarting(Tab tab, CoreWebView2NavigationStartingEventArgs e)
        {
            string uri = e.Uri ?? "";
            // Go may navigate this same tab, so it runs after this handler has returned and not
            // inside the event. Only a person's search is taken as typed; a script's is dropped.
            if (uri.StartsWith(Pages.GoUrl, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                string typed = Typed(uri);
                if (e.IsUserInitiated) BeginInvoke(new Action(() => Go(typed)));
                return;
            }
            if (Scheme(uri) == "fp")
            {
                // A Fennec page is its own thing: the engine runs here, and off a tab that
                // was on the Syteto web it gets a fresh tab of its own.
                e.Cancel = true;
                if (e.IsUserInitiated) BeginInvoke(new Action(() => OpenFennecAfter(tab, uri)));
                return;
            }

            string engine = Addresses.Engine(uri);
            if (engine != null)
            {
                // An engine address is not a protocol WebView2 knows; it is opened here
                // when it names a Syteto site and outside otherwise.
                e.Cancel = true;
                BeginInvoke(new Action(() => HereOrOutside(engine, () => tab.Core?.Navigate(engine))));
                return;
            }

            string site = Forward.Site(uri);
            if (site != null)
            {
                // A clearnet address aimed at a site on the Syteto web follows it onto
                // that site itself.
                e.Cancel = true;
                tab.LastOurs = Addresses.HostOf(uri);
                BeginInvoke(new Action(() => tab.Core?.Navigate(site)));
                return;
            }

            // Kept by navigation id so OnNavigationCompleted can name the requested address on an
            // error page; the entry is removed there.
            tab.Navigations[e.NavigationId] = uri;

            // Schemes that belong to other programs return here without marking the tab as
            // loading.
            if (LinkRules.OtherApps.Contains(Scheme(uri))) return;

            switch (LinkRules.Navigation(uri, tab.InFlow, e.IsRedirected, BackOrForward(e), e.IsUserInitiated))
            {
                case LinkAction.Here:
                    {
                        // A clearnet page remembers the Syteto site that names it.
                        string naming = Addresses.HostOf(uri);
                        if (PatNames.IsPat(naming)) tab.LastOurs = naming;
                        else if (Forward.Names.TryGetValue(naming, out string name)) tab.LastOurs = name;
                        break;
                    }
                case LinkAction.HereInFlow:
                    // FlowFrom is set only on entering a flow, so a chain of clearnet links keeps
                    // the Syteto site it started from.
                    if (!tab.InFlow) tab.FlowFrom = tab.LastOurs;
                    tab.InFlow = true;
                    break;
                case LinkAction.Outside:
                    e.Cancel = true;
                    Outside(uri);
                    // A popup that never reached an http page would be left empty, so it closes.
                    if (tab.Popup && !tab.Source.StartsWith("http", StringComparison.Ordinal))
                        BeginInvoke(new Action(() => CloseTab(tab)));
                    break;
                case LinkAction.Block:
                    e.Cancel = true;
                    break;
            }

            if (!e.Cancel)
            {
                tab.Loading = true;
                Sync(tab);
            }
        }

        /// <summary>
        /// Reading the property can throw; in that case the navigation counts as not
        /// back-or-forward.
        /// </summary>
        private static bool BackOrForward(CoreWebView2NavigationStartingEventArgs e)
        {
            try { return e.NavigationKind == CoreWebView2NavigationKind.BackOrForward; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Likewise returns 0 when the status can't be read, which OnNavigationCompleted treats as
        /// no response.
        /// </summary>
        private static int HttpStatus(CoreWebView2NavigationCompletedEventArgs e)
        {
            try { return e.HttpStatusCode; } catch (Exception) { return 0; }
        }

        /// <summary>
        /// The engine's own launch is always cancelled. fp and engine addresses are routed as in
        /// OnNavigationStarting. Anything else goes to another program only when LinkRules answers
        /// Outside, asked as neither a redirect nor back-or-forward.
        /// </summary>
        private void OnExternalScheme(Tab tab, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
        {
            e.Cancel = true;
            if (Scheme(e.Uri) == "fp")
            {
                if (e.IsUserInitiated) BeginInvoke(new Action(() => OpenFennecAfter(tab, e.Uri)));
                return;
            }
            string engine = Addresses.Engine(e.Uri);
            if (engine != null)
            {
                BeginInvoke(new Action(() => HereOrOutside(engine, () => tab.Core?.Navigate(engine))));
                return;
            }
            if (LinkRules.Navigation(e.Uri, tab.InFlow, false, false, e.IsUserInitiated) == LinkAction.Outside)
                Outside(e.Uri);
        }

        /// <summary>
        /// The deferral holds the request open across the await, so the engine waits for the popup
        /// tab. The popup sits right after its opener and inherits its LastOurs, plus the flow's
        /// origin when inside a flow, and the engine loads the requested page into its Core. If
        /// NewTab returns null, the request is left unhandled.
        /// </summary>
        private async void OnNewWindow(Tab tab, CoreWebView2NewWindowRequestedEventArgs e)
        {
            LinkAction action = LinkRules.NewWindow(e.Uri, tab.InFlow, e.IsUserInitiated);
            if (action == LinkAction.Outside) Outside(e.Uri);
            if (action == LinkAction.Outside || action == LinkAction.Block) { e.Handled = true; return; }

            var deferral = e.GetDeferral();
            try
            {
                var popup = await NewTab(null, true, tab, true);
                if (popup == null) return;
                popup.InFlow = action == LinkAction.HereInFlow;
                // A popup opened from inside a flow keeps that flow's origin; otherwise the
                // opener's Syteto site becomes the origin.
                if (popup.InFlow) popup.FlowFrom = tab.InFlow ? tab.FlowFrom : tab.LastOurs;
                popup.LastOurs = tab.LastOurs;
                e.NewWindow = popup.Core;
                e.Handled = true;
            }
            finally { deferral.Complete(); }
        }

        /// <summary>
        /// Strips the PEM markers and all whitespace, then decodes the rest as base64; returns null
        /// when it isn't valid base64.
        /// </summary>
        private static byte[] PemToDer(string pem)
        {
            try
            {
                return Convert.FromBase64String(new string(pem
                    .Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "")
                    .Where(c => !char.IsWhiteSpace(c)).ToArray()));
            }
            catch (FormatException) { return null; }
        }

        private void OnCertificateError(CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            string host = Addresses.HostOf(e.RequestUri);
            // The server certificate comes first, then the issuer chain as the engine reports it,
            // so pem[0] is always present.
            var pem = new List<string> { e.ServerCertificate.ToPemEncoding() };
            pem.AddRange(e.ServerCertificate.PemEncodedIssuerCertificateChain);

            // The certificate this computer made for itself is accepted as it is; any
            // other chain has to verify.
            bool ours = PemToDer(pem[0]) is byte[] der && der.SequenceEqual(local.RawData);
            // The host test comes first, so a name without a Syteto ending is cancelled whatever
            // its chain. pem[0] is the server's own certificate; PemToDer yields null on bad
            // base64, and the pattern test is then false, so the chain must verify.
            e.Action = PatNames.IsPat(host) && (ours || trust.Verify(host, pem, Zones.Zone))
                ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                : CoreWebView2ServerCertificateErrorAction.Cancel;
        }

        /// <summary>
        /// ErrorLoading lets one content load pass. After ShowError, the error page's own load
        /// clears the flag and keeps ErrorFor, and the next page's load clears ErrorFor. Reaching a
        /// Syteto name, or a host Forward has a name for, ends any flow.
        /// </summary>
        private void OnContentLoading(Tab tab)
        {
            if (tab.ErrorLoading) tab.ErrorLoading = false; else tab.ErrorFor = null;
            string host = Addresses.HostOf(tab.Source);
            if (tab.Source.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                (PatNames.IsPat(host) || Forward.HasName(host)))
            {
                tab.InFlow = false;
                // A clearnet name that Forward knows is recorded as the Syteto name behind it.
                tab.LastOurs = Forward.Names.TryGetValue(host, out string name) ? name : host;
            }
            Sync(tab);
        }

        /// <summary>
        /// A response with any HTTP status counts as a page, so a site's own 404 is shown as it is.
        /// Failures get an error page only for http requests not aimed at the built-in pages;
        /// aborted or cancelled loads change nothing.
        /// </summary>
        private void OnNavigationCompleted(Tab tab, CoreWebView2NavigationCompletedEventArgs e)
        {
            tab.Navigations.TryGetValue(e.NavigationId, out string requested);
            tab.Navigations.Remove(e.NavigationId);
            tab.Loading = false;

            if (e.IsSuccess || HttpStatus(e) > 0)
            {
                if (tab.ErrorFor == null && IsPatPage(tab.Shown))
                {
                    Store.Visited(tab.Shown, tab.Core.DocumentTitle);
                    // A Together attached by OpenAddress runs its script after each error-free
                    // Syteto page load in this tab.
                    if (tab.Together != null) tab.Core.ExecuteScriptAsync(tab.Together.Script());
                }
            }
            else if (requested != null && requested.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                Addresses.HostOf(requested) != Pages.Host)
            {
                switch (e.WebErrorStatus)
                {
                    case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                    case CoreWebView2WebErrorStatus.CertificateExpired:
                    case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                    case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                    case CoreWebView2WebErrorStatus.CertificateRevoked:
                        ShowError(tab, "certificate", requested);
                        break;
                    case CoreWebView2WebErrorStatus.ConnectionAborted:
                    case CoreWebView2WebErrorStatus.OperationCanceled:
                        break;
                    default:
                        string host = Addresses.HostOf(requested);
                        // "nopat" only when the host has a Syteto ending, the list has arrived
                        // and has no entry for it. Every other failure is "network".
                        bool unregistered = PatNames.IsPat(host) && Zones.Zone != null && Zones.Record(host) == null;
                        ShowError(tab, unregistered ? "nopat" : "network", requested, e.WebErrorStatus.ToString());
                        break;
                }
            }
            Sync(tab);
        }

        /// <summary>
        /// A stopped browser process ends every tab, so the window closes. A renderer that exited
        /// or hangs turns a real page into an error page; the start page, and other failure kinds,
        /// are left alone.
        /// </summary>
        private void OnCrash(Tab tab, CoreWebView2ProcessFailedEventArgs e)
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                MessageBox.Show(this, "The web engine stopped. SolteBex will close; open it again to carry on.", AppName);
                Close();
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                     e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                string shown = tab.Shown;
                if (shown.StartsWith("http", StringComparison.Ordinal) && !tab.OnStart)
                    ShowError(tab, "crashed", shown);
            }
        }

        /// <summary>
        /// Before OnLoad finishes, the list is queued. Afterwards it is posted to the UI thread,
        /// which restores a minimized window, activates it and opens the addresses one after
        /// another. Without a window handle, the list is dropped.
        /// </summary>
        public void OpenAddresses(string[] list)
        {
            lock (waiting)
            {
                if (!started) { waiting.AddRange(list); return; }
            }
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(async () =>
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                foreach (var a in list) await OpenAddress(a);
            }));
        }

        // A tab on the start page, or on no page yet, is used for the next address.
        private bool ShowingStart(Tab t) => t != null && t.Core != null && t.ErrorFor == null && !t.Loading &&
            (t.OnStart || !t.Source.StartsWith("http", StringComparison.Ordinal));

        /// <summary>
        /// Returns true when the address opened in this browser. fp addresses go to Fennec at once.
        /// Others are resolved, and a name that isn't Syteto goes to another program after at most
        /// one fresh list fetch. The current tab is reused when it shows the start page; otherwise
        /// a new tab opens.
        /// </summary>
        private async Task<bool> OpenAddress(string text)
        {
            // Fennec addresses skip the resolving below and never count as a new Syteto tab.
            if ((text ?? "").Trim().StartsWith("fp://", StringComparison.OrdinalIgnoreCase))
            {
                OpenFennec(text.Trim());
                return true;
            }
            (string address, Together together) = Together.From(text);
            // A null result means nothing can be made of the text, so nothing opens.
            string url = Addresses.AddressFor(address);
            if (url == null) return false;
            string host = Addresses.HostOf(url);

            // A name nobody has heard of in the seconds since this copy was made is more
            // likely a site somebody registered than one this copy misspelled, so ask again.
            if (!PatNames.IsPat(host) && Unheard(host))
                await Task.Run(() => Zones.Refresh());

            if (!PatNames.IsPat(host)) { Outside(url); return false; }
            if (env == null) return false;
            Tab tab;
            if (ShowingStart(current)) { tab = current; current.Core.Navigate(url); }
            else tab = await NewTab(url);
            if (together != null && tab != null) tab.Together = together;
            return true;
        }

        /// <summary>
        /// fp addresses go to Fennec, and non-Syteto hosts go outside. Without a current WebView2
        /// tab, a new tab opens; NewTab isn't awaited, so this returns before the tab exists.
        /// Otherwise the current tab navigates and takes focus.
        /// </summary>
        public void OpenHere(string url)
        {
            if (url.StartsWith("fp://", StringComparison.Ordinal)) { OpenFennec(url); return; }
            if (!PatNames.IsPat(Addresses.HostOf(url))) { Outside(url); return; }
            if (current?.Core == null) { NewTab(url); return; }
            current.Core.Navigate(url);
            current.Page.Focus();
        }

        private void Go(string text)
        {
            string trimmed = (text ?? "").Trim();
            if (trimmed.StartsWith("fp://", StringComparison.OrdinalIgnoreCase)) { OpenFennec(trimmed); return; }
            // A bare name Fennec knows opens there, unless the Syteto web serves the
            // same name.
            string alone = trimmed.ToLowerInvariant().TrimEnd('/');
            // Typed text is lower-cased and loses trailing slashes before the lookup, so "Name/"
            // is looked up as "name".
            if (Fennec.On && Fennec.Known.Contains(alone) && Zones.Record(alone) == null)
            { OpenFennec("fp://" + alone + "/"); return; }

            string own = Addresses.Page(text);
            if (own != null) { OwnPage(own); return; }

            // A null result opens nothing. A resolved address runs through HereOrOutside in a
            // WebView2 tab; without one, it goes straight to another program.
            string url = Addresses.Resolve(text, Zones.Zone);
            Tab tab = current;
            if (url != null)
            {
                if (tab?.Core != null) HereOrOutside(url, () => tab.Core?.Navigate(url));
                else Outside(url);
            }
            current?.Page.Focus();
            Sync(current);
        }

        // A name nobody has heard of moments after this copy was made is more likely a
        // site that registered than one this copy misspelled, so it is asked about rather
        // than called unknowable at once.
        private bool Unheard(string host) =>
            host.Contains(".") && PatNames.IsEnding(PatNames.EndingOf(host)) &&
            DateTime.UtcNow - Zones.LastChecked > TimeSpan.FromSeconds(30);

        /// <summary>
        /// Runs the action here for a Syteto name. For a name Unheard accepts, the list is fetched
        /// once more off the UI thread, and the name is checked again on the UI thread before
        /// deciding. Any other name goes straight outside.
        /// </summary>
        private void HereOrOutside(string url, Action here)
        {
            string host = Addresses.HostOf(url);
            if (PatNames.IsPat(host)) { here(); return; }
            if (!Unheard(host)) { Outside(url); return; }
            Task.Run(() => Zones.Refresh()).ContinueWith(_ =>
                { if (IsHandleCreated) BeginInvoke(new Action(() =>
                    { if (PatNames.IsPat(host)) here(); else Outside(url); })); });
        }

        /// <summary>
        /// "start" and "" show the start page, reusing the current tab when it has a WebView2 view.
        /// The five named pages go to MenuAction, and any other name only raises a toast.
        /// </summary>
        private void OwnPage(string page)
        {
            switch (page)
            {
                case "start": case "": if (current?.Core != null) ShowStart(current); else NewTab(); break;
                case "about": case "bookmarks": case "downloads": case "history": case "settings":
                    MenuAction(page); break;
                default: Say("SolteBex has no page called pb://" + page); break;
            }
        }

        /// <summary>
        /// Runs from the flow strip's back button. A Fennec tab reloads, which serves as its "Try
        /// again". A WebView2 tab returns to the root of the Syteto site the flow began on.
        /// </summary>
        private void LeaveFlow()
        {
            if (current?.Fennec != null) { current.Fennec.Reload(); return; }
            if (current?.Core == null || current.FlowFrom.Length == 0) return;
            current.Core.Navigate("https://" + current.FlowFrom + "/");
        }

        /// <summary>
        /// For a WebView2 tab, the button text is "New tab" on the start page. Otherwise it is the
        /// title, unless that is empty or "about:blank", then the shown address, then "New tab".
        /// The rest of the chrome follows only when the tab is current.
        /// </summary>
        private void Sync(Tab tab)
        {
            if (tab == null) return;
            if (tab.Fennec != null) { SyncFennec(tab); return; }
            string title = tab.Core?.DocumentTitle;
            string shown = tab.Shown;
            bool start = tab.ErrorFor == null && tab.OnStart;
            tab.Button.Text = start ? "New tab"
                : !string.IsNullOrEmpty(title) && title != "about:blank"
                ? title
                : (Addresses.Shown(shown).Length > 0 ? Addresses.Shown(shown) : "New tab");
            tab.Button.Loading = tab.Loading;
            tab.Button.Invalidate();
            if (!ReferenceEquals(tab, current)) return;

            // hasPage is false on the start page and on non-http addresses, which leave the
            // address box empty and hide the chip, lock and flow strip.
            bool hasPage = !start && shown.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            string host = Addresses.HostOf(shown);
            bool patPage = hasPage && PatNames.IsPat(host);
            // The chip needs both the shown and the loaded address on Syteto names.
            bool trusted = patPage && PatNames.IsPat(Addresses.HostOf(tab.Loaded));
            bool ok = tab.ErrorFor == null;

            if (!address.Text_.Focused)
                address.Text_.Text = hasPage ? Addresses.Shown(shown) : "";

            // The chip needs an error-free https page whose shown and loaded hosts are both Syteto
            // names. The lock shows instead on error-free pages that fail the both-Syteto test.
            chip.Visible = ok && trusted && shown.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
            if (chip.Visible) chip.Ending = PatNames.EndingOf(host);
            tips.SetToolTip(chip, "A site on the Syteto web. Its certificate was checked against Syteto's own.");

            lockIcon.Visible = ok && hasPage && !trusted;
            if (lockIcon.Visible)
            {
                bool secure = tab.Loaded.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
                // Only secure pages off the Syteto web get the accent; Syteto pages under the
                // lock stay muted.
                lockIcon.Tint = secure && !patPage ? C.Accent : C.Muted;
                tips.SetToolTip(lockIcon, secure ? "Secure connection to " + Addresses.HostOf(tab.Loaded) : "Not secure");
            }

            bool marked = patPage && Store.IsBookmarked(shown);
            star.Enabled = ok && patPage;
            star.Tint = marked ? C.Accent : C.Ink;
            tips.SetToolTip(star, marked ? "Remove bookmark (Ctrl+D)" : "Bookmark (Ctrl+D)");

            // Without a core, the back and forward buttons are disabled.
            back.Enabled = tab.Core?.CanGoBack ?? false;
            forward.Enabled = tab.Core?.CanGoForward ?? false;
            reload.Glyph = tab.Loading ? "stop" : "refresh";
            tips.SetToolTip(reload, tab.Loading ? "Stop" : "Reload (F5)");
            progress.BackColor = tab.Loading ? C.Accent : C.Void;
            // The logo doesn't spin while the start page loads.
            logo.Spin(tab.Loading && !start);

            // The flow strip shows only on an error-free clearnet page reached from a Syteto
            // site.
            bool showFlow = ok && hasPage && !patPage && tab.InFlow && tab.FlowFrom.Length > 0;
            if (showFlow) flow.Show(host, tab.FlowFrom);
            if (flow.Visible != showFlow) flow.Visible = showFlow;

            Text = !start && !string.IsNullOrEmpty(title) && title != "about:blank"
                ? title + " · " + AppName : AppName;
            LayoutTop();
        }

        // ---------- chrome layout ----------

        private void LayoutTop()
        {
            // Returns until these controls exist.
            if (top == null || logo == null || address == null) return;
            // Taking each C.S(n) as n, a bar 1200 wide and 56 high places the logo at 10, back,
            // forward and reload at 68, 106 and 144, downloads at 1154 and star at 1116. Then lo
            // is 198, hi is 1098, w is min(820, 900) = 820 and left is 238. With a 60-wide chip
            // showing, the chip sits at 238 and the address box at 304, 754 wide.
            int h = top.Height;
            int x = C.S(10);
            logo.Location = new Point(x, (h - logo.Height) / 2);
            x += logo.Width + C.S(10);
            foreach (Control c in new Control[] { back, forward, reload })
            {
                c.Location = new Point(x, (h - c.Height) / 2);
                x += c.Width + C.S(2);
            }
            int right = top.Width - C.S(10);
            foreach (Control c in new Control[] { downloads, star })
            {
                right -= c.Width;
                c.Location = new Point(right, (h - c.Height) / 2);
                right -= C.S(2);
            }
            int lo = x + C.S(16), hi = right - C.S(16);
            int lead = (chip.Visible ? chip.Width + C.S(6) : 0) + (lockIcon.Visible ? lockIcon.Width + C.S(2) : 0);
            int w = Math.Max(C.S(140), Math.Min(C.S(820), hi - lo));
            int left = lo + Math.Max(0, (hi - lo - w) / 2);
            if (chip.Visible) { chip.Location = new Point(left, (h - chip.Height) / 2); left += chip.Width + C.S(6); }
            if (lockIcon.Visible) { lockIcon.Location = new Point(left, (h - lockIcon.Height) / 2); left += lockIcon.Width + C.S(2); }
            address.SetBounds(left, (h - address.Height) / 2, Math.Max(C.S(80), w - lead), address.Height);
        }

        /// <summary>
        /// Taking each C.S(n) as n, a strip 1000 wide with a 120-wide wordmark and a 36-wide
        /// new-tab button leaves 808 for tabs, from 8 to 816. Four tabs get 202 each, with buttons
        /// 198 wide. Each tab gets at least 90, however many there are.
        /// </summary>
        private void LayoutStrip()
        {
            if (strip == null || newTab == null) return;
            int h = strip.Height;
            int right = strip.ClientSize.Width - C.S(8);
            wordmark.Location = new Point(right - wordmark.Width, (h - wordmark.Height) / 2);
            right = wordmark.Left - C.S(10);
            newTab.Location = new Point(right - newTab.Width, (h - newTab.Height) / 2);
            right = newTab.Left - C.S(10);
            int left = C.S(8);
            int available = right - left;
            int width = tabs.Count == 0 ? 0 : Math.Max(C.S(90), available / tabs.Count);
            for (int i = 0; i < tabs.Count; i++)
                tabs[i].Button.SetBounds(left + i * width, (h - C.S(34)) / 2, width - C.S(4), C.S(34));
        }

        // ---------- address bar ----------

        private void EditAddress()
        {
            // On a real page, the box switches to the full Display form for editing. The selection
            // is posted so it happens after the focus change has finished.
            address.Placeholder = PlaceholderEditing;
            string shown = current?.Shown ?? "";
            if (shown.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (current?.ErrorFor != null || !current.OnStart) address.Text_.Text = Addresses.Display(shown);
            }
            BeginInvoke(new Action(() => address.Text_.SelectAll()));
        }

        private void FocusAddress()
        {
            address.Text_.Focus();
            address.Text_.SelectAll();
        }

        /// <summary>
        /// Enter submits the text to Go. Escape gives focus back to the page and lets Sync put back
        /// the tab's address. Both keys are suppressed.
        /// </summary>
        private void AddressKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Go(address.Text_.Text); }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                current?.Page.Focus();
                Sync(current);
            }
        }

        // ---------- the SYTETO menu ----------

        public void Say(string text) => toast.Say(text);

        private void ToggleMenu()
        {
            if (menu.IsOpen) { menu.Dismiss(); return; }
            // Clicking the logo closes the menu first and then fires this click. Without
            // the grace period the menu would flash closed and instantly reopen.
            if ((DateTime.UtcNow - menuClosedAt).TotalMilliseconds < 300) return;
            menu.ShowUnder(logo);
        }

        /// <summary>
        /// Unknown actions do nothing. NewTab and OpenAddress are started without awaiting.
        /// </summary>
        private void MenuAction(string action)
        {
            switch (action)
            {
                case "new-tab": NewTab(); break;
                case "bookmarks": Dialogs.Bookmarks(this); break;
                case "history": Dialogs.History(this); break;
                case "downloads": ShowDownloads(); break;
                case "find": FindInPage(); break;
                case "copy-address": CopyAddress(); break;
                case "copy-share-link": CopyShareLink(); break;
                case "zoom-in": Zoom(1.1); break;
                case "zoom-out": Zoom(1 / 1.1); break;
                case "get-name": OpenAddress("https://domains.pat/"); break;
                case "settings": Dialogs.Settings(this); break;
                case "about": Dialogs.About(this); break;
            }
        }

        /// <summary>
        /// Produces, for example, "The Syteto web: 3 sites under 4 endings. The list was checked at
        /// 14:05." The time is local, formatted with the invariant culture.
        /// </summary>
        private string NetworkLine()
        {
            var z = Zones.Zone;
            if (z == null) return "The list of Syteto domains hasn't arrived yet.";
            int sites = z.Sites.Count;
            string when = Zones.LastChecked == DateTime.MinValue
                ? "not yet" : Zones.LastChecked.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            return string.Format("The Syteto web: {0} {1} under {2} endings. The list was checked at {3}.",
                sites, sites == 1 ? "site" : "sites", PatNames.Endings().Count, when);
        }

        /// <summary>
        /// Stops a loading page in either kind of tab. A WebView2 tab on an error page navigates to
        /// the failed address again rather than reloading the error page. An http page reloads, and
        /// anything else shows the start page.
        /// </summary>
        private void Reload()
        {
            if (current?.Fennec != null)
            {
                if (current.Fennec.Loading) current.Fennec.Stop(); else current.Fennec.Reload();
                return;
            }
            if (current?.Core == null) return;
            if (current.Loading) current.Core.Stop();
            else if (current.ErrorFor != null) current.Core.Navigate(current.ErrorFor);
            else if (current.Source.StartsWith("http", StringComparison.Ordinal)) current.Core.Reload();
            else ShowStart(current);
        }

        /// <summary>
        /// Only error-free https Syteto pages can be marked, and the toast reports the state after
        /// toggling.
        /// </summary>
        private void ToggleBookmark()
        {
            if (current == null || current.ErrorFor != null || !IsPatPage(current.Shown)) return;
            Store.ToggleBookmark(current.Shown, current.Core.DocumentTitle);
            Say(Store.IsBookmarked(current.Shown) ? "Bookmarked" : "Bookmark removed");
            Sync(current);
        }

        /// <summary>
        /// A Fennec tab copies its full URL. A WebView2 tab copies the Display form, but copies
        /// nothing on the start page or a non-http address.
        /// </summary>
        private void CopyAddress()
        {
            if (current?.Fennec != null)
            {
                if (current.Fennec.Url.Length > 0) { Clipboard.SetText(current.Fennec.Url); Say("Address copied"); }
                return;
            }
            string shown = current?.Shown ?? "";
            if (!shown.StartsWith("http", StringComparison.Ordinal) || current.ErrorFor == null && current.OnStart) return;
            Clipboard.SetText(Addresses.Display(shown));
            Say("Address copied");
        }

        /// <summary>
        /// Nothing is copied when ShareLink gives null or the tab shows an error.
        /// </summary>
        private void CopyShareLink()
        {
            string link = Addresses.ShareLink(current?.Shown ?? "");
            if (link == null || current.ErrorFor != null) return;
            Clipboard.SetText(link);
            Say("Link copied. People without SolteBex get a page offering it.");
        }

        /// <summary>
        /// Fennec tabs use the form's own find strip, searching at once if text is left from
        /// before. A WebView2 tab gets focus and a Ctrl+F keystroke.
        /// </summary>
        private void FindInPage()
        {
            if (current?.Fennec != null)
            {
                find.Visible = true;
                find.Box.Text_.Focus();
                find.Box.Text_.SelectAll();
                if (find.Box.Text_.Text.Length > 0) FindFennec(0);
                return;
            }
            if (current == null) return;
            current.View.Focus();
            SendKeys.Send("^f");        // WebView2's own find bar
        }

        /// <summary>
        /// step 0 searches again as the text changes, 1 goes to the next match and -1 to the
        /// previous; the counter is then updated from the view.
        /// </summary>
        private void FindFennec(int step)
        {
            var view = current?.Fennec;
            if (view == null || !find.Visible) return;
            view.Find(find.Box.Text_.Text, step);
            find.Count(view.FindAt, view.FindCount);
        }

        /// <summary>
        /// Clears the search in the view before hiding the strip; with no Fennec tab, only the
        /// strip is reset.
        /// </summary>
        private void EndFind()
        {
            var view = current?.Fennec;
            view?.Find("", 0);
            find.Box.Text_.Text = "";
            find.Visible = false;
            view?.Focus();
        }

        /// <summary>
        /// A factor of 0 resets the zoom to 1. Otherwise the factor multiplies the current zoom,
        /// kept within 0.3 to 5: 4.8 × 1.1 = 5.28 becomes 5.
        /// </summary>
        private void Zoom(double factor)
        {
            if (current?.View == null) return;
            current.View.ZoomFactor = factor == 0 ? 1 : Math.Max(0.3, Math.Min(5, current.View.ZoomFactor * factor));
        }

        /// <summary>
        /// Every WebView2 tab comes from the one environment, so one core's profile is enough; the
        /// clearing isn't awaited. Fennec's own data is cleared too.
        /// </summary>
        public void ClearBrowsingData()
        {
            var core = tabs.FirstOrDefault(t => t.Core != null)?.Core;
            core?.Profile.ClearBrowsingDataAsync();
            Fennec.Clear();
        }

        // ---------- this page's copy of the Syteto web ----------

        // A start page shows the list it was built with, so it is reloaded to show the
        // current one.
        public void RefreshStartPages()
        {
            // Only idle, error-free start pages reload; other tabs are left as they are.
            foreach (var t in tabs.Where(t => t.Core != null && t.ErrorFor == null && t.OnStart && !t.Loading))
                t.Core.Reload();
        }

        /// <summary>
        /// Keys handled here return true and don't reach the page. Ctrl+F and F3 fall through to
        /// the engine in WebView2 tabs.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keys)
        {
            switch (keys)
            {
                case Keys.Control | Keys.T: NewTab(); return true;
                case Keys.Control | Keys.W:
                    {
                        var closing = current;                 // never mutate inside the event
                        if (closing != null) BeginInvoke(new Action(() => CloseTab(closing)));
                        return true;
                    }
                case Keys.F6: case Keys.Control | Keys.L: case Keys.Alt | Keys.D: FocusAddress(); return true;
                case Keys.F10: case Keys.Alt | Keys.F: ToggleMenu(); return true;
                case Keys.Alt | Keys.Left: GoBack(); return true;
                case Keys.Alt | Keys.Right: GoForward(); return true;
                case Keys.F5: case Keys.Control | Keys.R: Reload(); return true;
                case Keys.Control | Keys.D: ToggleBookmark(); return true;
                // Plain WebView2 pages keep the engine's own find bar.
                case Keys.Control | Keys.F:
                    if (current?.Fennec != null) { FindInPage(); return true; }
                    break;
                case Keys.F3: case Keys.Shift | Keys.F3:
                    if (find.Visible && current?.Fennec != null) { FindFennec((keys & Keys.Shift) != 0 ? -1 : 1); return true; }
                    break;
                case Keys.Control | Keys.H: Dialogs.History(this); return true;
                case Keys.Control | Keys.J: ShowDownloads(); return true;
                case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add: Zoom(1.1); return true;
                case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract: Zoom(1 / 1.1); return true;
                case Keys.Control | Keys.D0: case Keys.Control | Keys.NumPad0: Zoom(0); return true;
                case Keys.Control | Keys.Tab: case Keys.Control | Keys.Shift | Keys.Tab:
                    if (tabs.Count > 1 && current != null)
                    {
                        int i = tabs.IndexOf(current);
                        // Ctrl+Tab moves one tab right and Ctrl+Shift+Tab one left, wrapping
                        // around. With four tabs, index 3 goes to 0, and index 0 goes back to 3 by
                        // adding 3 mod 4.
                        Select(tabs[(i + ((keys & Keys.Shift) != 0 ? tabs.Count - 1 : 1)) % tabs.Count]);
                    }
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keys);
        }
    }
}
