using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Org.BouncyCastle.X509;

namespace Syteto.Pat
{
	// PatZone: one list of names as the zone server sends it: its serial, the
	// endings, the gateways and their PTLS keys, the CAs sites may be signed by,
	// and a record for each name.
	public sealed class PatZone
	{
		public long Serial;
		public List<string> Endings = new List<string>();
		public Dictionary<string, PatRecord> Names = new Dictionary<string, PatRecord>();
		public List<X509Certificate> Cas = new List<X509Certificate>();
		// IP address texts of the gateways.
		public List<string> Gateways = new List<string>();
		// 32-byte X25519 public keys of the gateways.
		public List<byte[]> Ptls = new List<byte[]>();
		// Names that lead to a site: not suspended or moved, and with an address or a gateway.
		public List<string> Sites
		{
			get
			{
				return Names.Where(kv => kv.Value.Suspended == null && kv.Value.Moved == null &&
					(kv.Value.ViaGateway || kv.Value.A.Count > 0 || kv.Value.Aaaa.Count > 0)).Select(kv => kv.Key).ToList();
			}
		}

		// Read a zone from its JSON text; a text that is no zone throws FormatException.
		public static PatZone Parse(string json)
		{
			var o = Json.Parse(json) as Dictionary<string, object> ?? throw new FormatException("the zone is no JSON object");
			var zone = new PatZone
			{
				Serial = o.TryGetValue("serial", out object serial) && serial is double d ? (long)d : 0,
				Endings = Texts(o.List("endings")),
				Gateways = Texts(o.List("gateways")),
				Ptls = Texts(o.List("ptls")).Select(Convert.FromBase64String).Where(k => k.Length == 32).ToList(),
				Cas = Texts(o.List("cas")).Select(PatTrust.Read).Where(c => c != null).ToList(),
			};
			if (o.TryGetValue("names", out object names) && names is Dictionary<string, object> all)
				foreach (var kv in all)
				{
					var r = kv.Value as Dictionary<string, object>;
					if (r == null) continue;
					zone.Names[kv.Key.ToLowerInvariant().TrimEnd('.')] = new PatRecord
					{
						A = Texts(r.List("a")),
						Aaaa = Texts(r.List("aaaa")),
						Forward = r.Str("forward"),
						Hosted = r.TryGetValue("hosted", out object hosted) && hosted is bool h && h,
						Moved = r.Str("moved"),
						Suspended = r.Str("suspended"),
					};
				}
			return zone;
		}

		private static List<string> Texts(List<object> list) { return list.OfType<string>().ToList(); }
	}
}
