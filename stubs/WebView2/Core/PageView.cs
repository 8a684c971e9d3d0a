// A stand-in for the Microsoft.Web.WebView2 package (Core assembly): the Edge renderer and its host
// program can't run here. Draws a page plainly: its title, its words wrapped to the width (links
// underlined; a click follows them), and its forms' text fields and buttons as controls. The zoom factor
// scales the text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Draws a parsed Html page on a scrolling panel. Show makes a TextBox or Button for each field
    /// or submit piece. Arrange lays words and controls out in wrapped lines at the current zoom
    /// and stores each word's box. OnPaint and the mouse handlers use those boxes to draw links and
    /// to follow them through CoreWebView2.Follow. Unlike the real control, only GET forms submit,
    /// and POST buttons stay disabled. Colours follow the panel's BackColor, not the page's styles.
    /// Zoom rebuilds three fonts and re-lays the page instead of scaling it as a whole.
    /// </summary>
    internal sealed class PageView : Panel
    {
        private readonly CoreWebView2 core;
        internal Html Page = new Html();
        private double zoom = 1;
        private Font[] fonts;
        private Piece title;
        private readonly List<(Rectangle Box, string Text, Piece Piece, Font Font)> words = new List<(Rectangle, string, Piece, Font)>();
        private readonly List<(Piece Piece, Control Control)> inputs = new List<(Piece, Control)>();

        public PageView(CoreWebView2 core)
        {
            this.core = core;
            AutoScroll = true;
            DoubleBuffered = true;
            Zoom = 1;
            Scroll += (s, e) => Invalidate();
        }

        internal double Zoom
        {
            get => zoom;
            set
            {
                zoom = value;
                fonts = new[] { 10f, 12f, 16f }.Select((pt, i) => new Font(FontFamily.GenericSansSerif, (float)(pt * zoom), i > 0 ? FontStyle.Bold : FontStyle.Regular)).ToArray();
                foreach (var i in inputs) i.Control.Font = fonts[0];
                Arrange();
            }
        }

        private bool Dark => BackColor.GetBrightness() < 0.5f;

        internal void Show(Html page)
        {
            Page = page;
            foreach (var i in inputs) i.Control.Dispose();
            inputs.Clear();
            foreach (Piece p in page.Pieces.Where(p => p.Field != null || p.Submit))
            {
                Control c;
                if (p.Submit)
                {
                    c = new Button { Text = p.Text.Trim().Length > 0 ? p.Text.Trim() : "Submit", Enabled = p.Form != null && p.Form.Get, BackColor = SystemColors.Control, ForeColor = SystemColors.ControlText };
                    c.Click += (s, e) => Submit(p.Form);
                }
                else
                {
                    c = new TextBox { Text = p.Text };
                    c.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Submit(p.Form); } };
                }
                c.Font = fonts[0];
                inputs.Add((p, c));
                Controls.Add(c);
            }
            AutoScrollPosition = Point.Empty;
            Arrange();
        }

        // A GET form goes to its action with its fields as the query, as a person's navigation.
        private void Submit(HtmlForm form)
        {
            if (form == null || !form.Get) return;
            core.Follow(Html.Query(form, inputs.Where(i => i.Piece.Form == form && i.Piece.Field != null)
                .Select(i => new KeyValuePair<string, string>(i.Piece.Field, i.Control.Text))), false);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }

        // Lays the words and controls out in lines; headings and blocks start new ones.
        private void Arrange()
        {
            if (fonts == null) return;
            words.Clear();
            int margin = (int)(16 * zoom), right = Math.Max(ClientSize.Width - margin, margin + 100);
            int x = margin, y = margin, line = 0;
            void NewLine(int gap) { if (x > margin || gap > 0) { y += line + gap; x = margin; line = 0; } }
            title = new Piece { Text = Page.Title, Size = 1 };
            foreach (Piece p in (Page.Title.Length > 0 ? new[] { title, new Piece { Break = true } } : new Piece[0]).Concat(Page.Pieces))
            {
                Font font = fonts[p.Size];
                if (p.Break) { NewLine(x > margin ? fonts[0].Height / 2 : 0); continue; }
                if (p.Field != null || p.Submit)
                {
                    Control c = inputs.First(i => i.Piece == p).Control;
                    Size size = p.Submit ? new Size(TextRenderer.MeasureText(c.Text, font).Width + (int)(24 * zoom), font.Height + (int)(10 * zoom))
                        : new Size((int)(260 * zoom), c.PreferredSize.Height);
                    if (x + size.Width > right) NewLine(0);
                    c.Bounds = new Rectangle(new Point(x + AutoScrollPosition.X, y + AutoScrollPosition.Y), size);
                    x += size.Width + (int)(6 * zoom);
                    line = Math.Max(line, size.Height + (int)(4 * zoom));
                    continue;
                }
                foreach (Match w in Regex.Matches(p.Text, "\\s+|\\S+"))
                {
                    if (char.IsWhiteSpace(w.Value[0])) { if (x > margin) x += font.Height / 3; continue; }
                    Size size = TextRenderer.MeasureText(w.Value, font, Size.Empty, TextFormatFlags.NoPadding);
                    if (x + size.Width > right) NewLine(0);
                    words.Add((new Rectangle(x, y, size.Width, size.Height), w.Value, p, font));
                    x += size.Width;
                    line = Math.Max(line, size.Height + (int)(2 * zoom));
                }
            }
            NewLine(0);
            AutoScrollMinSize = new Size(0, y + margin);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Color ink = Dark ? Color.FromArgb(236, 236, 240) : Color.FromArgb(24, 24, 28);
            Color link = Dark ? Color.FromArgb(160, 185, 255) : Color.FromArgb(20, 70, 200);
            Color muted = Dark ? Color.FromArgb(150, 150, 160) : Color.FromArgb(110, 110, 120);
            using (var pen = new Pen(link))
                foreach (var w in words)
                {
                    var box = new Rectangle(w.Box.X + AutoScrollPosition.X, w.Box.Y + AutoScrollPosition.Y, w.Box.Width, w.Box.Height);
                    if (!box.IntersectsWith(e.ClipRectangle)) continue;
                    TextRenderer.DrawText(e.Graphics, w.Text, w.Font, box.Location,
                        w.Piece.Href != null ? link : w.Piece == title ? muted : ink, TextFormatFlags.NoPadding);
                    if (w.Piece.Href != null) e.Graphics.DrawLine(pen, box.Left, box.Bottom - 1, box.Right, box.Bottom - 1);
                }
        }

        private Piece LinkAt(Point p)
        {
            p.Offset(-AutoScrollPosition.X, -AutoScrollPosition.Y);
            return words.FirstOrDefault(w => w.Piece.Href != null && w.Box.Contains(p)).Piece;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = LinkAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Focus();
            Piece p = LinkAt(e.Location);
            if (e.Button == MouseButtons.Left && p != null) core.Follow(p.Href, p.Blank);
        }
    }
}
