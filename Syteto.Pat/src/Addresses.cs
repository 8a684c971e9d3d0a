using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Syteto.Pat
{
    /// <summary>
    /// Browser addresses: display notation (`.pat` addresses are shown as `ptls://`/`ptl://`, the browser's own
    /// `browser.syteto.invalid` pages as `pb://`), shared addresses, and what the address bar's text resolves to.
    /// </summary>
    public static class Addresses
    {
        /// <summary>The prefix of a shared address of a `.pat` name: the name's page under /open/ on the operator's site.</summary>
        public const string Open = "https://obvotor.com/open/";

        /// <summary>The names of the browser's own pages.</summary>
        public static readonly string[] OwnPages = { "start", "bookmarks", "history", "downloads", "settings", "about" };

        /// <summary>An http(s) address split into scheme, authority and the rest.</summary>
        private static readonly Regex Web = new Regex(@"^(https?)://([^/?#]*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>ptls:, ptl: and pat: addresses, with or without the double slash.</summary>
        private static readonly Regex Ours = new Regex(@"^(ptls|ptl|pat):(?://)?(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// The page name is letters and hyphens only; whatever follows is captured separately and
        /// not used by Page.
        /// </summary>
        private static readonly Regex Own = new Regex(@"^pb:(?://)?([a-z-]*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>The prefixes a shared address may start with.</summary>
        private static readonly string[] Opens = { Open, "https://www.obvotor.com/open/", "https://domains.syteto.com/open/" };

        /// <summary>
        /// One host label of 1 to 63 characters, lower case, with no hyphen at either end; Resolve
        /// lowercases the text before testing it.
        /// </summary>
        private static readonly Regex Label = new Regex("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$");
        /// <summary>The host of an HTTP(S) address, lower case without a trailing dot ("" when it is none).</summary>
        public static string HostOf(string uri)
        {
            // Any absolute URI is accepted, not only http(s); text that is not one gives "".
            return Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant().TrimEnd('.') : "";
        }


        /// <summary>The host of an authority: the text after the last @, cut at the first :, lower case without a trailing dot.</summary>
        private static string HostIn(string authority)
        {
            // With no @, LastIndexOf gives -1, so +1 keeps the whole authority.
            string host = authority.Substring(authority.LastIndexOf('@') + 1);
            int portStart = host.IndexOf(':');
            return (portStart < 0 ? host : host.Substring(0, portStart)).ToLowerInvariant().TrimEnd('.');
        }

        /// <summary>
        /// Display notation of an address; "" for null or the empty string.  The browser's own pages show as pb://; an https
        /// address of a forwarded `.pat` name shows as the bare name and the rest; any other `.pat`-name address as ptls:// or
        /// ptl:// plus the name and the rest; every other address as it is.
        /// </summary>
        public static string Display(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return "";
            if (uri.StartsWith(Pages.Base, StringComparison.OrdinalIgnoreCase))
                return "pb://" + uri.Substring(Pages.Base.Length);
            Match m = Web.Match(uri);
            if (!m.Success || !PatNames.IsPat(HostIn(m.Groups[2].Value))) return uri;
            if (m.Groups[1].Value.Equals("https", StringComparison.OrdinalIgnoreCase) && Forward.IsForwarded(HostIn(m.Groups[2].Value)))
                return m.Groups[2].Value.ToLowerInvariant() + m.Groups[3].Value;
            return (m.Groups[1].Value.Equals("https", StringComparison.OrdinalIgnoreCase) ? "ptls://" : "ptl://") + m.Groups[2].Value.ToLowerInvariant() + m.Groups[3].Value;
        }

        /// <summary>
        /// The engine address of a ptl:/ptls:/pat: address (either double-slash spelling; ptl: gives http, the others https),
        /// '?query' and '#fragment' kept; null for any other address or one without a host part.
        /// </summary>
        public static string Engine(string address)
        {
            Match m = Ours.Match((address ?? "").Trim());
            if (!m.Success) return null;
            string rest = m.Groups[2].Value;
            if (rest.Length == 0 || rest.StartsWith("/")) return null;
            return (m.Groups[1].Value.Equals("ptl", StringComparison.OrdinalIgnoreCase) ? "http://" : "https://") + rest;
        }

        /// <summary>The lower-case page name of a pb: address ("" when it names none); null for any other address.</summary>
        public static string Page(string address)
        {
            Match m = Own.Match((address ?? "").Trim());
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
        }

        /// <summary>The shared form of a `.pat`-name http(s) address: Open, the name and the rest (a lone '/' dropped); null for any other address or one that carries a port or userinfo.</summary>
        public static string ShareLink(string uri)
        {
            Match m = Web.Match(uri ?? "");
            if (!m.Success) return null;
            string authority = m.Groups[2].Value, host = HostIn(authority), tail = m.Groups[3].Value;
            return authority.Contains(":") || authority.Contains("@") || !PatNames.IsPat(host) ? null : Open + host + (tail == "/" ? "" : tail);
        }

        /// <summary>The https address behind a shared address; null for any other text.</summary>
        public static string FromShareLink(string link)
        {
            string t = (link ?? "").Trim();
            string open = Opens.FirstOrDefault(o => t.StartsWith(o, StringComparison.OrdinalIgnoreCase));
            if (open == null) return null;
            string rest = t.Substring(open.Length);
            int nameEnd = rest.IndexOfAny(new[] { '/', '?', '#' });
            if (nameEnd < 0) nameEnd = rest.Length;
            string name = rest.Substring(0, nameEnd).ToLowerInvariant().TrimEnd('.');
            if (!PatNames.IsPat(name)) return null;
            string tail = rest.Substring(nameEnd);
            return "https://" + name + (tail.StartsWith("/", StringComparison.Ordinal) ? tail : "/" + tail);
        }

        /// <summary>
        /// The address that typed text stands for: the address behind a shared address, an http(s) address as typed, an engine
        /// address, or https:// before a `.pat` name, localhost, a dotted host name or an IPv4 address (port and path kept);
        /// null for anything else.
        /// </summary>
        public static string AddressFor(string text)
        {
            string t = (text ?? "").Trim();
            // Shared addresses are checked first, so a typed share link opens the `.pat` address
            // instead of the operator's page.
            string viaLink = FromShareLink(t);
            if (viaLink != null) return viaLink;
            // Any http(s) address without whitespace is taken exactly as typed.
            if (Regex.IsMatch(t, @"^https?\://\S+$", RegexOptions.IgnoreCase)) return t;
            string engine = Engine(t);
            if (engine != null) return engine;
            // Text containing a space is no address; Resolve turns it into a search.
            if (t.Length == 0 || t.Contains(" ")) return null;
            string head = Regex.Replace(Regex.Split(t, @"[/?#]")[0].ToLowerInvariant(), @":\d+$", "");
            return PatNames.IsPat(head) || head == "localhost" || Regex.IsMatch(head, @"^([a-z0-9-]+\.)+[a-z]{2,}$") || Regex.IsMatch(head, @"^\d{1,3}(\.\d{1,3}){3}$")
                ? "https://" + t
                : null;
        }

        /// <summary>What the address bar's text opens: a single label is that name with the first ending the zone knows, a search when the zone knows none, or the `.pat` name without a zone; other text is its address (AddressFor) or a search; null for empty text.</summary>
        public static string Resolve(string text, PatZone zone)
        {
            string w = (text ?? "").Trim().ToLowerInvariant();
            if (w.Length == 0) return null;
            if (!Label.IsMatch(w)) return AddressFor(text) ?? Search(text);
            // The order of Endings decides which ending wins when the zone knows more than one;
            // without a zone none is found.
            string known = PatNames.Endings().FirstOrDefault(e => zone != null && zone.Names.ContainsKey(w + "." + e));
            return known != null ? "https://" + w + "." + known : zone != null ? Search(text) : "https://" + w + ".pat";
        }

        /// <summary>The short text shown for an address: the host of a web address, or the display notation of a `.pat`-name address without a lone trailing slash; "" for anything that is not http(s).</summary>
        public static string Shown(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri u) || (u.Scheme != "http" && u.Scheme != "https")) return "";
            string host = u.Host.ToLowerInvariant();
            if (!PatNames.IsPat(host)) return host;
            string shown = Display(uri);
            return shown.EndsWith("/") && shown.Count(c => c == '/') == (shown.Contains("://") ? 3 : 1) ? shown.Substring(0, shown.Length - 1) : shown;
        }

        /// <summary>The search address for words typed into the address bar.</summary>
        public static string Search(string words) { return "https://search.pat/?q=" + Uri.EscapeDataString(words.Trim()); }

        /// <summary>An address as HTML text.</summary>
        public static string Html(string s) { return WebUtility.HtmlEncode(s ?? ""); }
    }
}
