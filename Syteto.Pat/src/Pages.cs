/*
 * Builds the browser's own HTML pages as complete strings: the new tab page and the error pages
 * shown when an address fails. Both pages share the Style stylesheet and run every inserted value
 * through H for escaping. Start lays out the domain form, the ending chips, an optional update
 * notice, the sorted site cards and the bookmarks. Error picks a body by its kind argument. The
 * brand fonts reach Start as files under Base + "assets/", and reach Error as inline base64 only
 * when the static FontRegular field has been filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syteto.Pat {
  /// <summary>The pages the browser serves itself, under its own local host.</summary>
  public static class Pages {
    /// <summary>These pages are served locally, so they share this host.</summary>
    public const string Host = "browser.syteto.invalid";

    /// <summary>The address every own page lies under.</summary>
    public const string Base = "https://" + Host + "/";

    /// <summary>The new tab page.</summary>
    public const string StartUrl = Base + "start";

    /// <summary>The "go somewhere" address, where the form submits.</summary>
    public const string GoUrl = Base + "go";
    /// <summary>
    /// Shared by Start and Error; Error appends a later main rule that overrides max-width, top
    /// padding and gap for its narrower layout. The .hidden class keeps the form's label in the
    /// page for screen readers while taking it out of view.
    /// </summary>
    private const string Style =
      "\n" +
      "body{margin:0;background:#090910;color:#f6f1ff;font:15px/22px \"Chakra Petch\",sans-serif}\n" +
      "main{max-width:1040px;margin:0 auto;padding:56px 32px 40px;display:flex;flex-direction:column;gap:44px;box-sizing:border-box}\n" +
      "a{color:#ceb7f6}a:hover{color:#f6f1ff}\n" +
      "h1{font-size:38px;line-height:42px;font-weight:400;margin:0}\n" +
      "h2{font-size:20px;line-height:26px;font-weight:400;margin:0}\n" +
      "p{margin:0}\n" +
      ".muted{color:#b6b1c5}.subtle{color:#8b859d;font-size:13px;line-height:18px}\n" +
      ".hero{display:flex;flex-direction:column;align-items:center;gap:18px;text-align:center}\n" +
      ".hero img{width:184px;height:auto}\n" +
      ".tag{font-family:\"Cormorant\",Georgia,serif;font-size:16px;line-height:22px;font-weight:500;letter-spacing:.3em;text-transform:uppercase;color:#938cad}\n" +
      ".go{display:flex;flex-direction:column;align-items:center;gap:14px}\n" +
      ".go form{width:100%;max-width:680px;display:flex;gap:10px}\n" +
      ".go input{flex:1;min-width:0;height:54px;padding:0 18px;box-sizing:border-box;background:#171421;border:1px solid #938cad;border-radius:12px;color:#f6f1ff;font:400 17px \"Chakra Petch\",sans-serif;outline:none}\n" +
      ".go input:focus{border-color:#ceb7f6}\n" +
      ".go button.go-btn{height:54px;padding:0 24px;background:#ceb7f6;color:#19111d;border:0;border-radius:12px;font:600 15px \"Chakra Petch\",sans-serif;cursor:pointer}\n" +
      ".chips{display:flex;flex-wrap:wrap;justify-content:center;gap:8px}\n" +
      ".chip{height:34px;padding:0 12px;background:#171421;border:1px solid rgba(214,197,255,.15);border-radius:6px;color:#ceb7f6;font:600 13px \"Chakra Petch\",sans-serif;cursor:pointer}\n" +
      ".chip:hover{border-color:#ceb7f6}\n" +
      ".row{display:flex;flex-wrap:wrap;align-items:baseline;justify-content:space-between;gap:8px}\n" +
      ".cards{display:grid;grid-template-columns:repeat(auto-fill,minmax(260px,1fr));gap:12px}\n" +
      ".card{display:flex;flex-direction:column;gap:8px;padding:16px;background:#171421;border:1px solid rgba(214,197,255,.15);border-radius:12px;color:#f6f1ff;text-decoration:none}\n" +
      ".card:hover{border-color:#ceb7f6;color:#f6f1ff}\n" +
      ".card .muted{font-size:14px;line-height:20px}\n" +
      ".ending{padding:1px 7px;background:#211c2e;color:#ceb7f6;border-radius:4px;font-size:12px;font-weight:600}\n" +
      ".name{display:flex;align-items:center;gap:8px;font-weight:600}\n" +
      ".marks{display:flex;flex-direction:column;gap:6px}\n" +
      ".marks a{display:flex;flex-direction:column;padding:10px 0;border-bottom:1px solid rgba(214,197,255,.15);color:#f6f1ff;text-decoration:none}\n" +
      ".marks a span{font-size:13px;line-height:18px;color:#8b859d}\n" +
      ".button{display:inline-flex;align-items:center;min-height:48px;padding:0 20px;border-radius:8px;text-decoration:none;font-weight:600}\n" +
      ".button.main{background:#ceb7f6;color:#19111d}.button.main:hover{color:#19111d}\n" +
      ".button.quiet{border:1px solid #938cad;color:#f6f1ff;font-weight:500}\n" +
      ".actions{display:flex;flex-wrap:wrap;gap:12px}\n" +
      ".others{display:flex;flex-direction:column;gap:10px;margin-top:18px}\n" +
      ".others h2{font-size:15px;line-height:20px;font-weight:500;color:#b6b1c5}\n" +
      ".others .list{display:flex;flex-wrap:wrap;gap:8px}\n" +
      ".other{display:inline-flex;align-items:center;min-height:40px;padding:0 14px;background:#171421;border:1px solid rgba(214,197,255,.15);border-radius:6px;color:#f6f1ff;text-decoration:none}\n" +
      ".other span{color:#ceb7f6}\n" +
      ".hidden{position:absolute;width:1px;height:1px;overflow:hidden;clip:rect(0 0 0 0)}\n";

    /// <summary>The new tab page: a search box, the sites found on the network, and bookmarks.</summary>
    /// <param name="sites">The site names found on the network.</param>
    public static string Start(
      IEnumerable<KeyValuePair<string, string>> bookmarks,
      IEnumerable<string> sites,
      DateTime? checkedAt,
      Updates.Newer update = null) {
      // A null list counts as empty. Ordinal ordering sorts by character code, so uppercase names
      // sort before lowercase ones.
      var found = (sites ?? Enumerable.Empty<string>()).OrderBy(n => n, StringComparer.Ordinal).ToList();
      var cards = string.Concat(found.Take(24).Select(n => {
        // A note appears only for names listed in Known; other cards show just the name.
        var note = Known.TryGetValue(n, out string k) ? "<span class=\"muted\">" + H(k) + "</span>" : "";
        return "<a class=\"card\" href=\"ptls://" + H(n) + "/\">" +
          "<span class=\"name\"><span class=\"ending\">." + H(PatNames.EndingOf(n)) + "</span>" + H(n) + "</span>" + note + "</a>";
      }));
      // These two cards are added after the site cards whatever the list holds, so the grid is
      // never empty.
      cards += "<a class=\"card\" href=\"ptls://domains.pat/\">" +
        "<span class=\"name\">Your site here</span><span class=\"muted\">Register a domain at domains.pat, under any ending.</span></a>";
      cards += "<a class=\"card\" href=\"https://webguide.example/\"><span class=\"name\">What the Syteto web is</span>" +
        "<span class=\"muted\">webguide.example, in your usual browser.</span></a>";
      // Chooses singular or plural by the full count, for example 1 gives "1 site" and 0 or 25
      // give "0 sites" or "25 sites".
      var count = string.Format("{0} {1}", found.Count, found.Count == 1 ? "site" : "sites");
      // Formats the hour and minute exactly as the DateTime holds them, with no time zone
      // conversion; a null value shows "not yet".
      var when = checkedAt.HasValue ? checkedAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "not yet";
      // Makes one chip for each ending from PatNames.Endings. The script at the end of the page
      // reads each chip's data-ending value.
      var chips = string.Concat(PatNames.Endings().Select(e => "<button class=\"chip\" type=\"button\" data-ending=\"" + H(e) + "\">." + H(e) + "</button>"));
      // Takes at most 8 bookmarks. Each Key is the address, and each Value is the title, which
      // falls back to the address when it is empty. The smaller line under each entry shows the
      // address formatted by Addresses.Display.
      var marks = string.Concat((bookmarks ?? Enumerable.Empty<KeyValuePair<string, string>>()).Take(8).Select(b =>
        "<a href=\"" + H(b.Key) + "\">" + H(string.IsNullOrEmpty(b.Value) ? b.Key : b.Value) + "<span>" + H(Addresses.Display(b.Key)) + "</span></a>"));
      // The font files and the logo are loaded from this local path, under the same host as the
      // page.
      var assets = Base + "assets/";
      // The form sends q to GoUrl with GET. The chip script lowercases the typed text and keeps
      // only the part before its first dot. It then adds the chip's ending and submits, so
      // "Lumen.old" with the chip "crest" becomes "lumen.crest". If the box is empty, the script
      // puts a hint in the placeholder and submits nothing. The update card appears only when
      // update is not null, and the bookmarks section only when marks is not empty.
      return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"color-scheme\" content=\"dark\"><title>New tab</title><style>" + Fonts(assets) + Style + "</style></head>" +
        "<body><main><section class=\"hero\"><img src=\"" + assets + "brand/lockup-stacked.png\" alt=\"Syteto\"><p class=\"tag\">A higher kind of radiance</p></section>" +
        "<section class=\"go\" aria-label=\"Go to a domain\"><form action=\"" + GoUrl + "\" method=\"get\"><label for=\"q\" class=\"hidden\">Domain</label><input id=\"q\" name=\"q\" type=\"text\" placeholder=\"Search, or type a domain like lumen.crest\" autocomplete=\"off\" autocapitalize=\"none\" spellcheck=\"false\" autofocus>" +
        "<button class=\"go-btn\" type=\"submit\">Go</button></form>" +
        "<div class=\"chips\">" + chips + "</div>" +
        "<p class=\"subtle\">Words are searched for on the Syteto web. A domain opens, with or without its ending. Other addresses open in your usual browser.</p></section>" +
        (update == null ? "" : "<div class=\"cards\"><a class=\"card\" href=\"" + H(update.Url) + "\"><span class=\"name\">Syteto Browser " + H(update.Version) + " is out</span>" +
        "<span class=\"muted\">Download the installer in your usual browser and run it. It installs over this version.</span></a></div>") +
        "<section style=\"display:flex;flex-direction:column;gap:14px\"><div class=\"row\"><h2>On the Syteto web</h2><span class=\"subtle\">" + count + " · list checked " + when + "</span></div>" +
        "<div class=\"cards\">" + cards + "</div></section>" +
        (marks.Length == 0 ? "" : "<section class=\"marks\"><h2 style=\"margin-bottom:6px\">Bookmarks</h2>" + marks + "</section>") +
        "</main>" +
        "<script>document.querySelectorAll('.chip').forEach(function (chip) {  chip.addEventListener('click', function () {    var box = document.getElementById('q'), label = box.value.trim().toLowerCase().split('.')[0];    if (!label) { box.placeholder = 'Type the domain first, then pick its ending'; box.focus(); return; }    box.value = label + '.' + chip.dataset.ending;    box.form.submit();  });});</script>" +
        "</body></html>";
    }

    /// <summary>A page shown when something cannot be reached at all.</summary>
    /// <param name="kind">nopat | certificate | crashed | anything else for unreachable</param>
    /// <param name="address">The name or address that failed.</param>
    public static string Error(string kind, string address, string detail = "") {
      // Uses the host part of the address when there is one. Otherwise it uses the address itself,
      // or an empty string when the address is null.
      var name = Addresses.HostOf(address) is var host && host.Length > 0 ? host : address ?? "";
      var label = H(name);
      string body;
      // "nopat" gets its own body, with a domain lookup link and alternatives. Every other kind
      // gets a title, a line of text and a retry button.
      if (kind == "nopat") {
        var at = name.IndexOf('.');
        // The bare label is everything before the first dot, so "lumen.crest" gives "lumen". A
        // name with no dot, or one that starts with a dot, is kept whole.
        var bare = at > 0 ? name.Substring(0, at) : name;
        var ending = PatNames.EndingOf(name);
        // Links the same label under every ending except the one that failed, one link per ending.
        var others = string.Concat(PatNames.Endings().Where(e => e != ending)
          .Select(e => "<a class=\"other\" href=\"ptls://" + H(bare) + "." + H(e) + "/\">" + H(bare) + "<span>." + H(e) + "</span></a>"));
        // The domain name goes into the lookup query through Uri.EscapeDataString because it sits
        // inside a URL. The retry link uses the original address, HTML-escaped.
        body = "<h1>" + label + " doesn't lead anywhere yet</h1>" +
          "<p class=\"muted\">No site answers at this domain. If nobody owns it, you can register it at domains.pat.</p>" +
          "<div class=\"actions\"><a class=\"button main\" href=\"ptls://domains.pat/?q=" + Uri.EscapeDataString(name) + "#results\">Look it up at domains.pat</a>" +
          "<a class=\"button quiet\" href=\"" + H(address) + "\">Try again</a></div>" +
          "<div class=\"others\"><h2>The same domain under the other endings</h2><div class=\"list\">" + others + "</div></div>";
      } else {
        string title, text;
        switch (kind) {
          case "certificate":
            title = "This site's identity didn't check out";
            text = "The connection to " + label + " was stopped because its certificate couldn't be verified. Nothing was sent to it.";
            break;
          case "crashed":
            title = "This page stopped working";
            text = "The page from " + label + " closed unexpectedly. Loading it again usually fixes it.";
            break;
          default:
            title = "This page didn't load";
            // The optional detail goes in parentheses only for the default kind; it is ignored for
            // "certificate" and "crashed".
            var shownDetail = string.IsNullOrEmpty(detail) ? "" : " (" + H(detail) + ")";
            text = label + " didn't answer" + shownDetail + ". Check the connection and try again.";
            break;
        }
        body = "<h1>" + title + "</h1><p class=\"muted\">" + text + "</p>" +
          "<div><a class=\"button main\" href=\"" + H(address) + "\">Try again</a></div>";
      }
      // The page title is the escaped host. The font rules are inlined only when FontRegular is
      // not empty. FontSemibold is inserted under that same check, so setting it alone adds
      // nothing. The main rule comes after Style, so its values win over Style's main rule.
      return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"color-scheme\" content=\"dark\"><title>" + label + "</title><style>" + (FontRegular.Length == 0 ? "" :
        "@font-face{font-family:\"Chakra Petch\";font-weight:400 500;src:url(data:font/ttf;base64," + FontRegular + ") format(\"truetype\")}" +
        "@font-face{font-family:\"Chakra Petch\";font-weight:600;src:url(data:font/ttf;base64," + FontSemibold + ") format(\"truetype\")}") + Style +
        "main{max-width:720px;padding-top:120px;gap:20px}</style></head>" +
        "<body><main>" + body + "</main></body></html>";
    }

    /// <summary>Escape text for inserting into a page.</summary>
    static string H(string s) { return Addresses.Html(s); }
    static string Fonts(string assets) {
      return "@font-face{font-family:\"Chakra Petch\";font-weight:400;src:url(" + assets + "fonts/chakra_petch_regular.ttf)}" +
        "@font-face{font-family:\"Chakra Petch\";font-weight:500;src:url(" + assets + "fonts/chakra_petch_medium.ttf)}" +
        "@font-face{font-family:\"Chakra Petch\";font-weight:600;src:url(" + assets + "fonts/chakra_petch_semibold.ttf)}" +
        "@font-face{font-family:\"Cormorant\";font-weight:300 700;src:url(" + assets + "fonts/Cormorant-Variable.ttf)}";
    }

    // short descriptions of well-known sites, shown on their cards
    static readonly Dictionary<string, string> Known = new Dictionary<string, string> {
      ["domains.pat"] = "Find a domain and register it.",
      ["hosting.pat"] = "Host your site on a domain you own.",
      ["search.pat"] = "Search every site on the Syteto web."
    };
    // base64 of the brand fonts, embedded in error pages when set
    public static string FontRegular = "", FontSemibold = "";
  }
}
