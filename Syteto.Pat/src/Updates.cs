using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Syteto.Pat
{
	// Updates: whether a newer version of the browser is out, as the homepage
	// says at Address.
	public static class Updates
	{
		public const string Address = "https://homepage.example/v1/latest";
		public static readonly TimeSpan Every = TimeSpan.FromDays(1);

		public sealed class Newer
		{
			public string Version;
			public string Url;
		}

		// The newer version the homepage names, or null when the one running is the newest.
		public static Newer Check(string version)
		{
			var answer = PatHttp.GetAsync(Address, new Dictionary<string, string> { ["Accept"] = "application/json" },
				TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
			if (answer.Status != 200) throw new System.IO.IOException("the homepage answered " + answer.Status);
			var o = Json.Parse(Encoding.UTF8.GetString(answer.Body)) as Dictionary<string, object>;
			string latest = o.Str("version"), url = o.Str("url");
			return latest != null && url != null && IsNewer(latest, version) ? new Newer { Version = latest, Url = url } : null;
		}

		// Whether dotted version a is after b, each part compared as a number: 0.13.10 is after 0.13.9.
		public static bool IsNewer(string a, string b)
		{
			long[] x = Parts(a), y = Parts(b);
			for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
			{
				long p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
				if (p != q) return p > q;
			}
			return false;
		}

		private static long[] Parts(string v)
		{
			return (v ?? "").Trim().TrimStart('v').Split('.')
				.Select(p => long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out long n) ? n : 0).ToArray();
		}
	}
}
