using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syteto.Pat
{
    /// <summary>
    /// Forwarding `.pat` names: a name whose record carries `forward https://<site-host>` resolves to that site, and the
    /// site's addresses can be shown under the name that forwards to them.
    /// </summary>
    public static class Forward
    {
        /// <summary>The zone this browser uses; null while none is loaded.</summary>
        public static Func<PatZone> Zone = () => null;

        /// <summary>A record's site host (lower case, trailing dot removed) when it forwards to a host that is no `.pat` name
        /// and is not suspended; otherwise null.</summary>
        public static string SiteHost(PatRecord record)
        {
            // A suspended record or one without a forward never resolves to a site.
            if (record == null || record.Forward == null || record.Suspended != null) return null;
            Match m = Origin.Match(record.Forward.Trim());
            if (!m.Success) return null;
            // The optional trailing dot sits outside group 1, so the host comes back without it.
            string host = m.Groups[1].Value.ToLowerInvariant();
            return PatNames.IsPat(host) ? null : host; // a forward onto a .pat name is not followed
        }

        /// <summary>
        /// Gives the rest a leading slash: "" becomes "/", and "?y" becomes "/?y".
        /// </summary>
        private static string Path(string rest) { return rest.StartsWith("/") ? rest : "/" + rest; }

        /// <summary>
        /// The address on the forward's site host of a `.pat`-name address <paramref name="uri"/>, the rest of the address kept
        /// (`https://app.pat/open/x?y` onto `https://<site-host>/open/x?y`); null when the address names no `.pat` name, carries
        /// userinfo or a port, or names one whose record does not forward.  lookup returns a name's record, null for none.
        /// </summary>
        public static string Site(string uri, Func<string, PatRecord> lookup)
        {
            Match m = Web.Match((uri ?? "").Trim());
            // The whole authority is checked, so any userinfo or port rejects the address rather
            // than being stripped.
            if (!m.Success || m.Groups[2].Value.Contains("@") || m.Groups[2].Value.Contains(":")) return null;
            // The trailing dot is dropped so "app.pat." looks up the same record as "app.pat".
            string name = m.Groups[2].Value.ToLowerInvariant().TrimEnd('.');
            if (!PatNames.IsPat(name)) return null;
            string host = SiteHost(lookup(name));
            return host == null ? null : "https://" + host + Path(m.Groups[3].Value);
        }

        /// <summary>Site against the names of the current Zone; null without a zone.</summary>
        public static string Site(string uri)
        {
            PatZone zone = Zone();
            return zone == null ? null : Site(uri, name => zone.Names.TryGetValue(name, out PatRecord r) ? r : null);
        }

        /// <summary>
        /// The forwarding names of a zone by the site host they forward to.  Where several names forward to one host, the
        /// shortest (then the first in ordinal order) is kept.
        /// </summary>
        public static IReadOnlyDictionary<string, string> NamesOf(PatZone zone)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (zone == null) return map;
            // Shortest names come first, then ordinal order, so the first name seen for a host is
            // the one kept; if "a.pat" and "ab.pat" forward to one host, "a.pat" wins.
            foreach (KeyValuePair<string, PatRecord> kv in zone.Names.OrderBy(kv => kv.Key.Length).ThenBy(kv => kv.Key, StringComparer.Ordinal))
            {
                string host = SiteHost(kv.Value);
                if (host != null && !map.ContainsKey(host)) map[host] = kv.Key;
            }
            return map;
        }

        private static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();
        private static long namesFor = -1L;
        private static IReadOnlyDictionary<string, string> names = None;

        /// <summary>NamesOf for the current Zone, rebuilt when the zone's serial changes.</summary>
        public static IReadOnlyDictionary<string, string> Names
        {
            get
            {
                PatZone zone = Zone();
                if (zone == null) return None;
                // The shared Origin object is the lock, so the serial check, the rebuild and the
                // serial update happen as one step.
                lock (Origin)
                {
                    // namesFor starts at -1, so the first read builds the map; after that a zone
                    // changed without a new Serial keeps the old map.
                    if (namesFor != zone.Serial) { names = NamesOf(zone); namesFor = zone.Serial; }
                    return names;
                }
            }
        }

        /// <summary>
        /// An https address with its site host replaced by the name that forwards to it; null for an address that is not
        /// https, carries userinfo or a port, or whose host is not in siteNames (the host-to-name map of NamesOf / Names).
        /// </summary>
        public static string Named(string uri, IReadOnlyDictionary<string, string> siteNames)
        {
            Match m = Web.Match((uri ?? "").Trim());
            // Unlike Site, only https is named; an http address of a site host gives null.
            if (!m.Success || !m.Groups[1].Value.Equals("https", StringComparison.OrdinalIgnoreCase)) return null;
            string authority = m.Groups[2].Value;
            if (authority.Contains("@") || authority.Contains(":")) return null;
            return siteNames.TryGetValue(authority.ToLowerInvariant().TrimEnd('.'), out string name) ? "https://" + name + Path(m.Groups[3].Value) : null;
        }

        /// <summary>Named(uri, Names).</summary>
        public static string Named(string uri) { return Named(uri, Names); }

        /// <summary>True when host is a site host that a name of the current zone forwards to.</summary>
        public static bool HasName(string host) { return !string.IsNullOrEmpty(host) && Names.ContainsKey(host.ToLowerInvariant().TrimEnd('.')); }

        /// <summary>
        /// True when name is a name of the current zone whose record forwards to a site; without a zone no name forwards.
        /// </summary>
        public static bool IsForwarded(string name)
        {
            PatZone zone = Zone();
            // A null name is read as "", and case and a trailing dot are ignored as in the other
            // lookups.
            return zone != null && zone.Names.TryGetValue((name ?? "").ToLowerInvariant().TrimEnd('.'), out PatRecord r) && SiteHost(r) != null;
        }

        /// <summary>An http(s) address split into scheme, authority and the rest.</summary>
        private static readonly Regex Web = new Regex(@"^(https?)://([^/?#]*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>A forward target: an https origin with a dotted host name, an optional trailing dot and slash.</summary>
        private static readonly Regex Origin = new Regex(@"^https://([a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)+)\.?/?$", RegexOptions.IgnoreCase);
    }
}
