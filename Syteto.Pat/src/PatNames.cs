using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syteto.Pat
{
	// PatNames: the recognized ending vocabulary. Until a list is learned,
	// DefaultEndings are recognized. Pat resolution and proxy site serving
	// key on this list.
	public static class PatNames
	{
		// The baseline vocabulary until another list is learned.
		public static readonly string[] DefaultEndings = { "pat", "crest", "lium", "vix", "xen", "sune", "chilla" };
		// One label: 1..63 chars, must not start or end with a hyphen.
		private static readonly Regex Label = new Regex("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$");
		// An ending: 2..24 lowercase letters.
		private static readonly Regex EndingRe = new Regex("^[a-z]{2,24}$");
		/// <summary>
		/// Both sets are replaced whole, never mutated, so readers see either the old or the new
		/// vocabulary.
		/// </summary>
		private static volatile List<string> list = DefaultEndings.ToList();
		private static volatile HashSet<string> known = new HashSet<string>(DefaultEndings);
		// Learn a new ending set (with the defaults added when saved); invalid
		// endings are dropped. Returns whether the membership list changed.
		public static bool Learn(IEnumerable<string> endings, bool saved = false)
		{
			// Distinct keeps first occurrences, so learned endings come before the defaults.
			List<string> fresh = (saved ? endings.Concat(DefaultEndings) : endings).Where(IsEnding).Distinct().ToList();
			if (fresh.Count == 0) fresh.Add("pat"); // never empty
			// The comparison is order-sensitive, so the same set in a new order counts as a
			// change.
			if (fresh.SequenceEqual(list)) return false;
			list = fresh;
			known = new HashSet<string>(fresh);
			return true;
		}
		public static List<string> Endings() { return new List<string>(list); }
		// Ending of a host: the dotted name's last label.
		public static string EndingOf(string host)
		{
			string name = (host ?? "").ToLowerInvariant().TrimEnd('.');
			int dot = name.LastIndexOf('.');
			// Without a dot there is no ending, and such a host is never pat.
			return dot >= 0 ? name.Substring(dot + 1) : "";
		}
		// Whether the token has the shape of an ending.
		public static bool IsEnding(string e) { return e != null && EndingRe.IsMatch(e); }
		// A pat host: a dotted name whose ending is recognized.
		public static bool IsPat(string host)
		{
			string name = (host ?? "").ToLowerInvariant().TrimEnd('.');
			// The last label decides, so a.b.pat is pat here.
			return name.Contains(".") && known.Contains(EndingOf(name));
		}
		// A valid name: one label, a dot, and a recognized ending (from the
		// given endings, else the learned ones).
		public static bool Valid(string name, ICollection<string> endings = null)
		{
			// Valid splits at the first dot, so a.b.pat yields ending "b.pat" and fails. The name
			// is not lowercased, so Shop.pat fails the label check.
			int dot = name.IndexOf('.');
			if (dot <= 0) return false;
			string ending = name.Substring(dot + 1);
			return Label.IsMatch(name.Substring(0, dot)) && EndingRe.IsMatch(ending) && (endings ?? known).Contains(ending);
		}
	}
}
