// A stand-in for the Microsoft.Web.WebView2 package (Core assembly): the Edge renderer and its host
// program can't run here. Reads a page plainly: its title, its text in blocks and headings, its links
// (with their target) and its forms' text fields, hidden values and submit buttons. No styles, no scripts.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Turns HTML text into a flat list of pieces for PageView. A regex splits the text into
    /// comments, tags and text runs. Tags set running state: heading size, current link and target,
    /// current form and an open submit button. Each text run becomes a piece that carries that
    /// state, and block tags add break pieces. Query then builds the address a GET form goes to.
    /// Unlike the real WebView2, no DOM is built, no styles apply and no script runs.
    /// </summary>
    internal sealed class Piece
    {
        public string Text = "";
        public bool Break;
        public int Size;                 // 0 text, 1 small heading, 2 heading
        public string Href;
        public bool Blank;               // target=_blank
        public HtmlForm Form;
        public string Field;             // the name of a text field
        public bool Submit;
    }

    internal sealed class HtmlForm
    {
        public string Action;
        public bool Get;
        public readonly List<KeyValuePair<string, string>> Hidden = new List<KeyValuePair<string, string>>();
    }

    internal sealed class Html
    {
        public string Title = "";
        public readonly List<Piece> Pieces = new List<Piece>();

        private static readonly Regex Tokens = new Regex("<!--.*?-->|<![^>]*>|<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|[^<]+|<", RegexOptions.Singleline);
        private static readonly Regex Attributes = new Regex("([a-zA-Z-]+)(?:\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+)))?");
        private static readonly HashSet<string> Blocks = new HashSet<string>
        {
            "p", "div", "br", "li", "ul", "ol", "section", "main", "header", "footer", "article", "nav", "form", "table",
            "tr", "hr", "pre", "blockquote", "h1", "h2", "h3", "h4", "h5", "h6", "dl", "dt", "dd"
        };

        public static Html Parse(string text, string baseUri)
        {
            var page = new Html();
            Uri.TryCreate(baseUri, UriKind.Absolute, out Uri from);
            string skip = null, href = null;
            bool blank = false, title = false;
            int size = 0;
            HtmlForm form = null;
            Piece button = null;
            foreach (Match m in Tokens.Matches(text ?? ""))
            {
                string tag = m.Groups[2].Value.ToLowerInvariant();
                bool close = m.Groups[1].Value == "/";
                if (skip != null) { if (close && tag == skip) skip = null; continue; }
                if (!m.Groups[2].Success)
                {
                    if (m.Value.StartsWith("<!")) continue;
                    string words = Regex.Replace(WebUtility.HtmlDecode(m.Value), "\\s+", " ");
                    if (title) page.Title += words;
                    else if (button != null) button.Text += words;
                    else if (words.Trim().Length > 0 || page.Pieces.Count > 0 && !page.Pieces[page.Pieces.Count - 1].Break)
                        page.Pieces.Add(new Piece { Text = words, Size = size, Href = href, Blank = blank });
                    continue;
                }
                var a = new Dictionary<string, string>();
                foreach (Match at in Attributes.Matches(m.Groups[3].Value))
                    a[at.Groups[1].Value.ToLowerInvariant()] = WebUtility.HtmlDecode(at.Groups[2].Success ? at.Groups[2].Value
                        : at.Groups[3].Success ? at.Groups[3].Value : at.Groups[4].Value);
                string Attr(string name) => a.TryGetValue(name, out string v) ? v : "";
                string Resolve(string u) => from != null && Uri.TryCreate(from, u, out Uri r) ? r.AbsoluteUri : u;

                if (Blocks.Contains(tag)) page.Pieces.Add(new Piece { Break = true });
                // Words on either side of these tags stay apart, as the page's styles would keep them.
                else if ((tag == "span" || tag == "button" || tag == "a" && close) && page.Pieces.Count > 0 && button == null)
                    page.Pieces.Add(new Piece { Text = " " });
                switch (tag)
                {
                    case "title": title = !close; break;
                    // Everything up to the matching close tag is dropped. So scripts, styles and
                    // the contents of textarea and select never reach the page, where the real
                    // WebView2 would by default run the scripts and show those fields.
                    case "script": case "style": case "template": case "noscript": case "textarea": case "select":
                        if (!close) skip = tag;
                        break;
                    case "h1": case "h2": size = close ? 0 : 2; break;
                    case "h3": case "h4": case "h5": case "h6": size = close ? 0 : 1; break;
                    case "a":
                        href = close || !a.ContainsKey("href") ? null : Resolve(Attr("href"));
                        blank = !close && Attr("target") == "_blank";
                        break;
                    case "img":
                        if (Attr("alt").Length > 0) page.Pieces.Add(new Piece { Text = Attr("alt") + " ", Href = href, Blank = blank });
                        break;
                    case "form":
                        form = close ? null : new HtmlForm
                        {
                            Action = Resolve(a.ContainsKey("action") ? Attr("action") : baseUri),
                            Get = !Attr("method").Equals("post", StringComparison.OrdinalIgnoreCase),
                        };
                        break;
                    case "input":
                        string type = Attr("type").ToLowerInvariant();
                        if (form != null && type == "hidden") form.Hidden.Add(new KeyValuePair<string, string>(Attr("name"), Attr("value")));
                        else if (type == "submit") page.Pieces.Add(new Piece { Text = Attr("value").Length > 0 ? Attr("value") : "Submit", Form = form, Submit = true });
                        else if (type == "" || type == "text" || type == "search" || type == "email" || type == "url" || type == "tel" || type == "number" || type == "password")
                            page.Pieces.Add(new Piece { Text = Attr("value"), Form = form, Field = Attr("name") });
                        break;
                    case "button":
                        // A button that submits its form; any other only shows its label, as no script runs.
                        if (close) { if (button != null) page.Pieces.Add(button); button = null; }
                        else if (form != null && (Attr("type") == "" || Attr("type") == "submit")) button = new Piece { Form = form, Submit = true };
                        break;
                }
            }
            page.Title = page.Title.Trim();
            return page;
        }

        // The address a GET form goes to with these values.
        public static string Query(HtmlForm form, IEnumerable<KeyValuePair<string, string>> fields)
        {
            var parts = new List<string>();
            foreach (var f in form.Hidden) parts.Add(Escape(f.Key) + "=" + Escape(f.Value));
            foreach (var f in fields) if (f.Key.Length > 0) parts.Add(Escape(f.Key) + "=" + Escape(f.Value));
            string action = form.Action.Split('#')[0];
            int q = action.IndexOf('?');
            return (q >= 0 ? action.Substring(0, q) : action) + "?" + string.Join("&", parts);
        }

        private static string Escape(string s) => Uri.EscapeDataString(s).Replace("%20", "+");
    }
}
