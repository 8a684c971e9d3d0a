using System;
using System.Collections.Generic;

namespace Syteto.Pat
{
    public static class LinkRules
    {
        /// <summary>Schemes of apps on the PC; a person's link of one of them is handed to that app.</summary>
        public static readonly HashSet<string> OtherApps = new HashSet<string>(new[] { "mailto", "tel", "sms", "callto", "sip", "geo", "magnet", "webcal", "xmpp", "matrix", "irc", "ircs" });

        /// <summary>
        /// "" when there is no colon or the colon comes first; otherwise lower case, so "MailTo:x"
        /// gives "mailto".
        /// </summary>
        private static string Scheme(string uri) { int i = uri?.IndexOf(':') ?? -1; return i <= 0 ? "" : uri.Substring(0, i).ToLowerInvariant(); }

        /// <summary>What an address of a scheme other than http(s) comes to: about, data, blob and javascript stay here; a
        /// person's link of one of OtherApps goes outside; anything else is blocked.</summary>
        private static LinkAction NotWeb(string scheme, bool person)
        {
            // These schemes stay here whether or not a person asked.
            if (scheme == "about" || scheme == "data" || scheme == "blob" || scheme == "javascript") return LinkAction.Here;
            if (person && OtherApps.Contains(scheme)) return LinkAction.Outside;
            return LinkAction.Block;
        }

        /// <summary>
        /// What a navigation to uri comes to.  pb: addresses are blocked; ptl:/ptls:/pat: addresses are judged as their engine
        /// address (Addresses.Engine); the browser's own host stays here over https only; `.pat` names and site hosts a name
        /// forwards to stay here; any other web address goes outside unless it comes in the flow, by redirect or from history.
        /// </summary>
        public static LinkAction Navigation(string uri, bool inFlow, bool redirect, bool backForward, bool person)
        {
            string scheme = Scheme(uri);
            if (scheme == "pb") return LinkAction.Block;

            string engine = Addresses.Engine(uri);
            // Engine always yields http(s), so the recursive call goes no further than one level.
            if (engine != null) return Navigation(engine, inFlow, redirect, backForward, person);

            if (scheme != "http" && scheme != "https") return NotWeb(scheme, person);

            string host = Addresses.HostOf(uri);
            if (host == Pages.Host)
            {
                // The browser's own host over plain http is blocked.
                if (scheme != "https") return LinkAction.Block;
                return LinkAction.Here; // the browser's own pages
            }
            if (PatNames.IsPat(host) || Forward.HasName(host)) return LinkAction.Here;
            // Any one of in the flow, redirect or history keeps the address here in the flow.
            if (!(inFlow || redirect || backForward)) return LinkAction.Outside;
            return LinkAction.HereInFlow;
        }

        /// <summary>
        /// What a request for a new window comes to.  Only a person's request is served; an empty address stays here; pb:
        /// addresses are blocked; other schemes follow NotWeb; `.pat` names and forwarded site hosts stay here; any other web
        /// address goes outside unless it comes in the flow.
        /// </summary>
        public static LinkAction NewWindow(string uri, bool inFlow, bool person)
        {
            // Requests not made by a person are blocked before anything else, a blank window
            // included.
            if (!person) return LinkAction.Block;
            if (string.IsNullOrEmpty(uri)) return inFlow ? LinkAction.HereInFlow : LinkAction.Here; // a blank window.open()

            string engine = Addresses.Engine(uri);
            if (engine != null) uri = engine;

            string scheme = Scheme(uri);
            if (scheme == "pb") return LinkAction.Block;
            if (scheme != "http" && scheme != "https")
            {
                LinkAction act = NotWeb(scheme, person);
                // Only Here turns into HereInFlow; Outside and Block stand as they are.
                return act == LinkAction.Here && inFlow ? LinkAction.HereInFlow : act;
            }

            if (PatNames.IsPat(Addresses.HostOf(uri)) || Forward.HasName(Addresses.HostOf(uri))) return LinkAction.Here;
            return inFlow ? LinkAction.HereInFlow : LinkAction.Outside;
        }
    }
}
