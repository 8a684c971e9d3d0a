/*
 * Builds the browser's modal windows (settings, about, bookmarks and history) from shared helpers
 * that make a dialog frame, flat buttons, labels and an owner-drawn list of two-line rows. Each
 * public method builds a frame, fills it, shows it modally over the owner and disposes it once it
 * closes. Bookmarks and History rebuild their contents through a show delegate that calls itself,
 * so a removal or clear redraws the window in place. The list helper passes clicks and keys to
 * open and remove actions supplied by the caller. Settings runs slow work off the UI thread and
 * writes results back only while its form is still alive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Syteto.Pat;

namespace SolteBex {

    /// <summary>
    /// The small windows this browser has — settings, bookmarks, history,
    /// about — all drawn to match the browser itself.
    /// </summary>
    static class Dialogs {

        /// <summary>
        /// Each side goes through C.S, the same call every size and offset in this file uses, so
        /// paddings stay consistent with the rest of the layout.
        /// </summary>
        static Padding P(int left, int top, int right, int bottom) {
            return new Padding(C.S(left), C.S(top), C.S(right), C.S(bottom));
        }

        /// <summary>
        /// KeyPreview lets the form's KeyDown see Escape even while a child such as the list has
        /// focus; without it Escape would do nothing once a control took focus.
        /// </summary>
        static Form Frame(BrowserForm owner, string title, int width = 560, int height = 620) {
            Form f = new Form {
                Text = title, BackColor = C.Void, ForeColor = C.Ink, Font = C.Font(14),
                StartPosition = FormStartPosition.CenterParent, Size = new Size(C.S(width), C.S(height)),
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, KeyPreview = true,
                FormBorderStyle = FormBorderStyle.FixedDialog, Icon = owner.Icon
            };
            // The title-bar call needs a window handle, which does not exist yet when the
            // constructor returns, so it waits for HandleCreated.
            f.HandleCreated += delegate { C.DarkTitleBar(f.Handle, C.Void); };
            f.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) f.Close();
            };
            return f;
        }

        /// <summary>
        /// UseVisualStyleBackColor is turned off so the BackColor set here is the one painted;
        /// primary buttons also get bold text and their own hover colour.
        /// </summary>
        public static Button Flat(string text, bool primary = false) {
            Button b = new Button {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = C.Font(14, primary ? FontStyle.Bold : FontStyle.Regular),
                BackColor = primary ? C.Accent : C.Surface,
                ForeColor = primary ? C.Void : C.Ink,
                Padding = P(10, 4, 10, 4), Height = C.S(40), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = primary ? C.Accent : C.Edge;
            b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(221, 203, 250) : C.Raised;
            b.FlatAppearance.MouseDownBackColor = primary ? C.Muted : C.Edge;
            return b;
        }

        /// <summary>
        /// With AutoSize on, a maximum height of 0 means no height limit, so long text wraps at the
        /// fixed width and the label grows downward.
        /// </summary>
        static Label Text(string text, Color color, float size = 14f, FontStyle style = FontStyle.Regular) {
            return new Label { Text = text, ForeColor = color, Font = C.Font(size, style), AutoSize = true, MaximumSize = new Size(C.S(480), 0), BackColor = Color.Transparent };
        }

        /// <summary>
        /// Title is the first drawn line, Sub the second, and Url is what the open and remove
        /// actions receive.
        /// </summary>
        sealed class Row { public string Title, Sub, Url; }

        /// <summary>A list of two-line rows, each one a click away from opening.</summary>
        static ListBox List(List<Row> rows, Action<Row> open, Action<Row> remove = null) {
            // OwnerDrawFixed gives every row the same height, and the DrawItem handler below
            // paints all of it; IntegralHeight is off so the docked list fills its space exactly.
            ListBox list = new ListBox {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = C.Void,
                ForeColor = C.Ink, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = C.S(56),
                IntegralHeight = false, Font = C.Font(14)
            };
            Font sub = C.Font(12);
            foreach (Row r in rows) list.Items.Add(r);
            list.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                // The list can raise DrawItem with index -1, which has no row to draw.
                if (e.Index < 0) return;
                Row r = (Row) list.Items[e.Index];
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush bg = new SolidBrush(selected ? C.Raised : C.Void)) e.Graphics.FillRectangle(bg, e.Bounds);
                // The text box starts 16 in from the left and 8 down; its width leaves 32 for
                // margins, or 64 when a close glyph needs its column. The title takes the first 22
                // units, then the offset below moves the same box down 22 for the subtitle.
                Rectangle text = new Rectangle(e.Bounds.X + C.S(16), e.Bounds.Y + C.S(8), e.Bounds.Width - C.S(remove != null ? 64 : 32), C.S(22));
                TextRenderer.DrawText(e.Graphics, r.Title, list.Font, text, C.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                text.Offset(0, C.S(22));
                TextRenderer.DrawText(e.Graphics, r.Sub, sub, text, C.Subtle, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                // Bounds.Bottom lies outside the item, so the separator is drawn one pixel above
                // it, inset 16 on both sides.
                using (Pen line = new Pen(C.Edge)) e.Graphics.DrawLine(line, e.Bounds.Left + C.S(16), e.Bounds.Bottom - 1, e.Bounds.Right - C.S(16), e.Bounds.Bottom - 1);
                if (remove != null)
                    Glyphs.Centered(e.Graphics, "close", new Rectangle(e.Bounds.Right - C.S(44), e.Bounds.Y, C.S(24), e.Bounds.Height), C.S(16), C.Muted);
            };
            list.MouseClick += delegate(object sender, MouseEventArgs e) {
                int i = list.IndexFromPoint(e.Location);
                if (i < 0) return;
                Row r = (Row) list.Items[i];
                // Clicks within 52 of the right edge count as remove. That zone starts 8 left of
                // the glyph's 24-wide column, which begins 44 from the edge, and runs to the edge.
                // Returning stops the same click from also opening the row.
                if (remove != null && e.X >= list.ClientSize.Width - C.S(52)) { remove(r); return; }
                open(r);
            };
            // Enter opens the selected row and Delete removes it, the latter only when the caller
            // supplied a remove action.
            list.KeyDown += delegate(object sender, KeyEventArgs e) {
                Row r = list.SelectedItem as Row;
                if (r == null) return;
                if (e.KeyCode == Keys.Return) open(r);
                else if (e.KeyCode == Keys.Delete && remove != null) remove(r);
            };
            return list;
        }

        /// <summary>
        /// Placeholder shown in place of a list when there are no rows.
        /// </summary>
        static Control Empty(string title, string text) {
            return new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = P(24, 32, 24, 24), BackColor = C.Void,
                Controls = { Text(title, C.Ink, 17), Text(text, C.Muted) }
            };
        }

        /// <summary>Buttons anchored to the right of a row at the bottom.</summary>
        static FlowLayoutPanel Bar() {
            // Right-to-left flow puts the first button added at the right edge.
            return new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = C.S(64), FlowDirection = FlowDirection.RightToLeft, Padding = P(16, 12, 16, 12), BackColor = C.Void };
        }

        /// <summary>
        /// A null zone gives a waiting message and DateTime.MinValue prints "not yet". For example,
        /// one site gives "1 site under N endings…" with the time as HH:mm.
        /// </summary>
        static string ZoneText(BrowserForm owner) {
            PatZone zone = owner.Zones.Zone;
            if (zone == null) return "The list of Syteto domains hasn't arrived yet.";
            int sites = zone.Sites.Count;
            string when = owner.Zones.LastChecked == DateTime.MinValue ? "not yet" : owner.Zones.LastChecked.ToLocalTime().ToString("HH:mm");
            return string.Format("{0} {1} under {2} endings. The list was checked at {3}.",
                                 sites, sites == 1 ? "site" : "sites", PatNames.Endings().Count, when);
        }

        public static void Settings(BrowserForm owner) {
            Form f = Frame(owner, "Settings", 560, 440);
            FlowLayoutPanel body = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = P(24, 20, 24, 20), BackColor = C.Void
            };

            // Local helper so every section heading shares colour, size and spacing.
            Label Heading(string text) { Label l = Text(text, C.Subtle, 13); l.Margin = P(0, 14, 0, 6); return l; }

            body.Controls.Add(Heading("The Syteto web"));
            Label status = Text(ZoneText(owner), C.Ink);
            body.Controls.Add(status);
            Button check = Flat("Check now");
            check.Margin = P(0, 10, 0, 0);
            // The button is disabled during the refresh so it can't start a second one. The
            // refresh runs on the thread pool and the handler resumes on the UI thread, but the
            // dialog may have closed by then, hence the IsDisposed check before touching controls.
            // A successful refresh also redraws the start pages.
            check.Click += async delegate {
                check.Enabled = false;
                check.Text = "Checking…";
                bool ok = await Task.Run(delegate { return owner.Zones.Refresh(); });
                if (f.IsDisposed) return;
                check.Enabled = true;
                check.Text = "Check now";
                status.Text = ZoneText(owner);
                owner.Say(ok ? "The list of Syteto domains is up to date" : "Couldn't reach homepage.example");
                if (ok) owner.RefreshStartPages();
            };
            body.Controls.Add(check);

            body.Controls.Add(Heading("Fennec"));
            CheckBox fennec = new CheckBox {
                Text = "Fennec pages: opens fp:// addresses in Syteto Engine, sealed all the way to each site.",
                Checked = Fennec.On, AutoSize = true, ForeColor = C.Ink, Font = C.Font(14), Margin = P(0, 0, 0, 6)
            };
            // The setting changes on each toggle; there is no separate save step.
            fennec.CheckedChanged += delegate { Fennec.On = fennec.Checked; };
            body.Controls.Add(fennec);
            Label fennecStatus = Text("Reading the names…", C.Muted);
            body.Controls.Add(fennecStatus);
            // Status is read off the UI thread when the form loads. The continuation runs on a
            // pool thread, so the label is set through BeginInvoke, and only if the form has not
            // been disposed.
            f.Load += delegate { Task.Run(delegate { return Fennec.Status(); }).ContinueWith(delegate(Task<string> t) { if (!f.IsDisposed) f.BeginInvoke((Action) delegate { fennecStatus.Text = t.Result; }); }); };

            body.Controls.Add(Heading("Browsing data"));
            Button clear = Flat("Clear history, cookies and site data");
            clear.Click += delegate {
                // The second button, Cancel, is the default, so pressing Enter doesn't clear
                // anything; data is cleared only after an explicit OK.
                if (MessageBox.Show(f, "History, cookies and site data from every site opened here will be cleared.", "Clear browsing data?",
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.None, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
                owner.ClearBrowsingData();
                owner.Store.ClearHistory();
                owner.Say("Browsing data cleared");
            };
            body.Controls.Add(clear);

            Label version = Text(BrowserForm.AppName + " " + BrowserForm.Version, C.Subtle, 12);
            version.Margin = P(0, 28, 0, 0);
            body.Controls.Add(version);

            f.Controls.Add(body);
            // A form shown with ShowDialog is not disposed when it closes, so using disposes it
            // once ShowDialog returns.
            using (f) f.ShowDialog(owner);
        }

        public static void About(BrowserForm owner) {
            Form f = Frame(owner, "About SolteBex", 520, 420);
            FlowLayoutPanel body = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = P(24, 24, 24, 20), BackColor = C.Void
            };
            // The icon is loaded from the resource at the requested size and copied to a bitmap;
            // the stream and icon are disposed after, and the picture box keeps the bitmap.
            using (var s = C.Resource("app.ico"))
            using (var icon = new Icon(s, C.S(64), C.S(64)))
                body.Controls.Add(new PictureBox { Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(C.S(64), C.S(64)), Margin = P(0, 0, 0, 12) });
            body.Controls.Add(Text(BrowserForm.AppName, C.Ink, 20));
            body.Controls.Add(Text("Version " + BrowserForm.Version, C.Subtle, 13));
            List<string> endings = PatNames.Endings().Select(delegate(string e) { return "." + e; }).ToList();
            // Endings x, y, z become ".x, .y and .z"; a single ending is shown alone with no
            // "and".
            string list = endings.Count == 1 ? endings[0] : string.Join(", ", endings.Take(endings.Count - 1)) + " and " + endings.Last();
            Label desc = Text("Opens domains on the Syteto web: " + list + ". Every other link opens in your usual browser.",
                              C.Muted);
            desc.Margin = P(0, 12, 0, 0);
            body.Controls.Add(desc);
            LinkLabel site = new LinkLabel { Text = "homepage.example", AutoSize = true, LinkColor = C.Accent, ActiveLinkColor = C.Ink, Font = C.Font(14), Margin = P(0, 10, 0, 0) };
            site.LinkClicked += delegate { Shell.OpenOutside("https://homepage.example/"); };
            body.Controls.Add(site);
            Label credits = Text("Chakra Petch: copyright 2018 The Chakra Petch Project Authors. Cormorant: copyright 2015 the Cormorant Project Authors. Both under the SIL Open Font License 1.1.",
                                 C.Subtle, 12);
            credits.Margin = P(0, 18, 0, 0);
            body.Controls.Add(credits);
            f.Controls.Add(body);
            using (f) f.ShowDialog(owner);
        }

        public static void Bookmarks(BrowserForm owner) {
            Form f = Frame(owner, "Bookmarks");
            Action show = null;
            // show is declared as null first so the delegate can call itself after a removal. Old
            // controls are disposed before Clear, because Clear only detaches them.
            show = delegate {
                foreach (Control old in f.Controls.Cast<Control>().ToList()) old.Dispose();
                f.Controls.Clear();
                if (owner.Store.Bookmarks.Count == 0) { f.Controls.Add(Empty("No bookmarks yet", "Use the star beside the address to keep a page here.")); return; }
                List<Row> rows = owner.Store.Bookmarks.Select(delegate(Bookmark b) {
                    return new Row { Title = string.IsNullOrEmpty(b.Title) ? Addresses.Display(b.Url) : b.Title, Sub = Addresses.Display(b.Url), Url = b.Url };
                }).ToList();
                // Opening closes the dialog before navigating. Removing updates the store and the
                // start pages, then rebuilds the list.
                ListBox list = List(rows, delegate(Row r) { f.Close(); owner.OpenHere(r.Url); },
                                    delegate(Row r) { owner.Store.RemoveBookmark(r.Url); owner.RefreshStartPages(); show(); });
                f.Controls.Add(list);
            };
            show();
            using (f) f.ShowDialog(owner);
        }

        public static void History(BrowserForm owner) {
            Form f = Frame(owner, "History");
            Action show = null;
            show = delegate {
                foreach (Control old in f.Controls.Cast<Control>().ToList()) old.Dispose();
                f.Controls.Clear();
                if (owner.Store.History.Count == 0) { f.Controls.Add(Empty("Nothing here yet", "The Syteto pages you open show up here.")); return; }
                // Only the first 500 visits are listed. At is read as milliseconds since the Unix
                // epoch and shown in local time as day, short month and HH:mm, followed by the
                // host.
                List<Row> rows = owner.Store.History.Take(500).Select(delegate(Visit v) {
                    DateTime when = DateTimeOffset.FromUnixTimeMilliseconds(v.At).LocalDateTime;
                    return new Row { Title = string.IsNullOrEmpty(v.Title) ? Addresses.Display(v.Url) : v.Title,
                                     Sub = when.ToString("d MMM, HH:mm") + " · " + Addresses.HostOf(v.Url), Url = v.Url };
                }).ToList();

                FlowLayoutPanel bar = Bar();
                Button clear = Flat("Clear history");
                clear.Click += delegate { owner.Store.ClearHistory(); show(); };
                bar.Controls.Add(clear);

                // The fill list is added before the bottom bar, so docking gives the bar its strip
                // first and the list takes what remains instead of running under it.
                f.Controls.Add(List(rows, delegate(Row r) { f.Close(); owner.OpenHere(r.Url); }));
                f.Controls.Add(bar);
            };
            show();
            using (f) f.ShowDialog(owner);
        }
    }
}
