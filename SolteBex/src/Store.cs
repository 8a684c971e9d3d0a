/*
 * Holds the browser's open tabs, current tab index, bookmarks, newest-first history and update
 * state in memory, and mirrors all of it to one JSON file. The constructor loads whatever that
 * file holds. Save rewrites the whole file from the current fields, and every method here that
 * changes a list calls it. The fields are public, so code that changes them directly must call
 * Save itself for the change to last past a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syteto.Pat;

namespace SolteBex
{
    internal sealed class Bookmark
    {
        public string Url, Title;
    }

    internal sealed class Visit
    {
        public string Url, Title;
        /// <summary>Unix milliseconds.</summary>
        public long At;
    }

    /// <summary>
    /// What the browser remembers between starts: open tabs, bookmarks, history and the last update
    /// check, kept as one JSON file and read back when made.
    /// </summary>
    internal sealed class Store
    {
        private readonly string path;

        public List<string> Tabs = new List<string>();
        public int CurrentTab;
        public List<Bookmark> Bookmarks = new List<Bookmark>();
        /// <summary>Newest first.</summary>
        public List<Visit> History = new List<Visit>();
        public Updates.Newer Update;
        /// <summary>UTC; MinValue until the first check.</summary>
        public DateTime UpdateChecked = DateTime.MinValue;

        public Store(string path)
        {
            this.path = path;
            Dictionary<string, object> o;
            // A missing or unreadable file leaves everything empty.
            try { o = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>; }
            catch (Exception) { return; }
            if (o == null) return;
            // Entries that are not strings are skipped. CurrentTab is only truncated from the
            // stored number; nothing here ties it to the length of Tabs.
            Tabs = o.List("tabs").OfType<string>().ToList();
            CurrentTab = (int)Num(o, "current");
            // A bookmark without a url string is dropped, and a missing title becomes an empty
            // string. History entries below follow the same rule, with a missing time giving 0.
            Bookmarks = o.List("bookmarks").OfType<Dictionary<string, object>>()
                .Select(b => new Bookmark { Url = b.Str("url"), Title = b.Str("title") ?? "" }).Where(b => b.Url != null).ToList();
            History = o.List("history").OfType<Dictionary<string, object>>()
                .Select(v => new Visit { Url = v.Str("url"), Title = v.Str("title") ?? "", At = (long)Num(v, "at") }).Where(v => v.Url != null).ToList();
            // The saved update counts only when it has both a version and a url string; otherwise
            // Update stays null.
            if (o.TryGetValue("update", out object u) && u is Dictionary<string, object> update && update.Str("version") != null && update.Str("url") != null)
                Update = new Updates.Newer { Version = update.Str("version"), Url = update.Str("url") };
            // If the key is present but is not a number, Num gives 0 and UpdateChecked becomes the
            // Unix epoch rather than MinValue.
            if (o.ContainsKey("updateChecked"))
                UpdateChecked = DateTimeOffset.FromUnixTimeMilliseconds((long)Num(o, "updateChecked")).UtcDateTime;
        }

        /// <summary>
        /// Only a double counts as a number; a missing key or a value of any other type gives 0.
        /// </summary>
        private static double Num(Dictionary<string, object> o, string key) => o.TryGetValue(key, out object v) && v is double d ? d : 0;

        public void Save()
        {
            var o = new Dictionary<string, object>
            {
                ["tabs"] = Tabs,
                ["current"] = CurrentTab,
                ["bookmarks"] = Bookmarks.Select(b => new Dictionary<string, object> { ["url"] = b.Url, ["title"] = b.Title }).ToList(),
                ["history"] = History.Select(v => new Dictionary<string, object> { ["url"] = v.Url, ["title"] = v.Title, ["at"] = v.At }).ToList(),
                ["update"] = Update == null ? null : new Dictionary<string, object> { ["version"] = Update.Version, ["url"] = Update.Url },
            };
            // The key is left out until the first check, so the next load keeps UpdateChecked at
            // MinValue.
            if (UpdateChecked != DateTime.MinValue)
                o["updateChecked"] = new DateTimeOffset(UpdateChecked, TimeSpan.Zero).ToUnixTimeMilliseconds();
            // Creates the folder on the first save, so the write does not fail when the folder is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Json.Write(o));
        }

        public void Visited(string url, string title)
        {
            // Inserting at index 0 keeps the newest-first order. A repeat visit adds a new entry
            // instead of moving the old one.
            History.Insert(0, new Visit { Url = url, Title = title ?? "", At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            Save();
        }

        /// <summary>A title that arrives after the visit goes to the newest visit of the page and to its bookmark.</summary>
        public void Retitle(string url, string title)
        {
            // An empty title is ignored, so a title already known for the page is kept.
            if (string.IsNullOrEmpty(title)) return;
            bool changed = false;
            // Because History is newest first, this finds the latest visit; older visits of the
            // same url keep their titles.
            var visit = History.FirstOrDefault(v => v.Url == url);
            if (visit != null && visit.Title != title) { visit.Title = title; changed = true; }
            foreach (var b in Bookmarks.Where(b => b.Url == url && b.Title != title)) { b.Title = title; changed = true; }
            // The file is written only when some title actually changed.
            if (changed) Save();
        }

        public bool IsBookmarked(string url) => Bookmarks.Any(b => b.Url == url);

        public void ToggleBookmark(string url, string title)
        {
            // Removes every bookmark with this url, then returns, because RemoveBookmark has
            // already saved.
            if (IsBookmarked(url)) { RemoveBookmark(url); return; }
            Bookmarks.Add(new Bookmark { Url = url, Title = title ?? "" });
            Save();
        }

        public void RemoveBookmark(string url)
        {
            // Duplicates of the url all go at once. The file is saved even when nothing matched.
            Bookmarks.RemoveAll(b => b.Url == url);
            Save();
        }

        public void ClearHistory()
        {
            History.Clear();
            Save();
        }
    }
}
