using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Syteto.Pat
{
	// PatZoneStore: the list of names this browser uses. It is fetched from the
	// zone server's https address, kept in a folder, and read back from there at
	// start, so the last list serves until a new one arrives.
	public sealed class PatZoneStore
	{
		private readonly string file;
		private readonly string url;
		private readonly object gate = new object();
		private volatile PatZone zone;
		public PatZone Zone { get { return zone; } }
		// UTC; MinValue until the server has answered once.
		public DateTime LastChecked { get; private set; } = DateTime.MinValue;

		public PatZoneStore(string folder, string url)
		{
			file = Path.Combine(folder, "zone.json");
			this.url = url;
			Directory.CreateDirectory(folder);
			// A saved copy that can't be read is as good as none.
			try
			{
				if (!File.Exists(file)) return;
				zone = PatZone.Parse(File.ReadAllText(file, Encoding.UTF8));
				PatNames.Learn(zone.Endings, saved: true);
			}
			catch (Exception) { zone = null; }
		}

		// Fetch the list again; true when a list arrived. It is kept on disk and
		// its endings are learned.
		public bool Refresh()
		{
			lock (gate)
			{
				try
				{
					var answer = PatHttp.GetAsync(url, new Dictionary<string, string> { ["Accept"] = "application/json" },
						TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
					if (answer.Status != 200) return false;
					string text = Encoding.UTF8.GetString(answer.Body);
					var fresh = PatZone.Parse(text);
					File.WriteAllText(file, text, Encoding.UTF8);
					PatNames.Learn(fresh.Endings);
					zone = fresh;
					LastChecked = DateTime.UtcNow;
					return true;
				}
				catch (Exception) { return false; }
			}
		}

		// The record of a host, null when the list has none (or there is no list).
		public PatRecord Record(string host)
		{
			PatZone z = zone;
			return z != null && z.Names.TryGetValue((host ?? "").ToLowerInvariant().TrimEnd('.'), out PatRecord r) ? r : null;
		}

		// The host's A and AAAA addresses; empty when it has none.
		public List<IPAddress> Addresses(string host)
		{
			PatRecord r = Record(host);
			if (r == null) return new List<IPAddress>();
			return r.A.Concat(r.Aaaa).Select(ip => IPAddress.TryParse(ip, out IPAddress a) ? a : null).Where(a => a != null).ToList();
		}
	}
}
