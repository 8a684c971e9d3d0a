using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Syteto.Pat;

namespace SolteBex
{
    /// <summary>
    /// A <c>fp://</c> page, fetched through <c>fennec.dll</c>.
    /// </summary>
    internal static class Fennec
    {
        /// <summary>
        /// FennecPage imports from the same library name, and Warm maps the copy that sits beside
        /// the executable.
        /// </summary>
        private const string Dll = "fennec.dll";
        public const string ChatSite = "fennec-test.pat";

        /// <summary>
        /// Every store (zone.bin, directory.bin, relays.bin, pages.bin) lives here, along with the
        /// off switch, the live mark, the sync mark and the log.
        /// </summary>
        private static readonly string Folder = Path.Combine(Shell.DataFolder, "fennec");
        /// <summary>
        /// Guards start-up and both sync throttles. PagesLock is kept apart from it so page-store
        /// work never waits on these.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Set as soon as loading begins, so a later caller of Start returns at once.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Set only after every store has reached the core, so Ready stays false while loading is
        /// still under way.
        /// </summary>
        private static volatile bool ready;   // names and directory loaded

        /// <summary>
        /// Answer calls this on every non-zero pointer it is given, whether or not parsing
        /// succeeds.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fennec_free(IntPtr s);
        /// <summary>
        /// Takes the length as well because the buffers it frees are binary. Save calls it for the
        /// relay export.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fennec_free_bytes(IntPtr p, UIntPtr len);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_zone(byte[] kept, UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fennec_set_zone(byte[] kept, UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fennec_set_network(byte[] id);
        /// <summary>
        /// Every call that takes targets expects the comma-separated list from Targets. Every text
        /// argument is passed NUL-terminated by Z.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_sync_names(byte[] targets, byte[] kept, UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_fetch_url(byte[] targets, byte[] url);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_download_url(byte[] targets, byte[] url, byte[] path);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_pages_add(byte[] store, UIntPtr storeLen, byte[] copy, UIntPtr copyLen);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_pages_open_url(byte[] store, UIntPtr len, byte[] url);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_post_form(byte[] targets, byte[] action, byte[] fields, byte[] device);

        /// <summary>
        /// waitMs is passed through from Request unchanged.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_site_request(byte[] targets, byte[] method, byte[] path, byte[] body, int waitMs);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_sites();

        /// <summary>
        /// Returns a binary buffer whose length comes back through len, so it is not read as a C
        /// string.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_relays_export(out UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fennec_relays_import(byte[] kept, UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fennec_set_directory(byte[] kept, UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_sync_directory(byte[] targets, byte[] kept, UIntPtr len);

        /// <summary>
        /// Used only by Warm, which keeps nothing from the mapping except its error code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFileMapping(SafeFileHandle file, IntPtr attributes,
                                                       uint protect, uint sizeHigh, uint sizeLow, IntPtr name);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        // ---- Settings --------------------------------------------------------

        /// <summary>The file whose presence turns fp:// pages off.</summary>
        private static string SwitchFile
        {
            // Only whether this file exists matters. Its text is never read.
            get { return Path.Combine(Folder, "off"); }
        }

        public static bool On
        {
            // Pages count as on whenever the file is absent, so a fresh data folder starts with
            // pages on.
            get { return !File.Exists(SwitchFile); }
            set
            {
                // The folder is created first so the switch file can be written even before any
                // store exists.
                Directory.CreateDirectory(Folder);
                // Deleting a file that isn't there does nothing, so setting this to true twice is
                // harmless.
                if (value) File.Delete(SwitchFile);
                else File.WriteAllText(SwitchFile, "Fennec pages are off in Settings.");
            }
        }

        /// <summary>Maps the core in first, then loads it.</summary>
        public static void Warm()
        {
            // The time logged includes opening the file, not just creating the mapping.
            DateTime t0 = DateTime.UtcNow;
            string library = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Dll);
            try
            {
                // The library is opened with read and execute rights only, and others may still
                // read it while it is open.
                using (FileStream file = new FileStream(library, FileMode.Open,
                           FileSystemRights.ReadData | FileSystemRights.ExecuteFile, FileShare.Read, 4096, FileOptions.None))
                {
                    // The mapping is closed again straight away. Its only effects are the time
                    // spent making it and the error code.
                    IntPtr map = CreateFileMapping(file.SafeFileHandle, IntPtr.Zero, 0x02 | 0x01000000, 0, 0, IntPtr.Zero);
                    // GetLastWin32Error is read before CloseHandle so that the later call cannot
                    // overwrite it.
                    int error = (map == IntPtr.Zero) ? Marshal.GetLastWin32Error() : 0;
                    if (map != IntPtr.Zero) CloseHandle(map);
                    Log(string.Format("core: mapped to run in {0} ms", (int)(DateTime.UtcNow - t0).TotalMilliseconds)
                        + (error != 0 ? string.Format(" (error {0})", error) : ""));
                }
            }
            catch (Exception e)
            {
                Log("core: not mapped first: " + e.Message);   // slower first page, not a broken one
            }
            // Sites runs Start, so warming also loads the stores, sets ready and fills Known.
            Sites();
        }

        public static bool Ready { get { return ready; } }

        /// <summary>
        /// With a negative length it counts bytes up to the first zero. With a given length it
        /// copies exactly that many, so a length of 3 copies 3 bytes even if one of them is zero. A
        /// null pointer gives null, so callers can tell "no answer" apart from "empty text".
        /// </summary>
        internal static string Utf8(IntPtr p, int length = -1)
        {
            if (p == IntPtr.Zero) return null;
            int count = length;
            if (count < 0) { count = 0; while (Marshal.ReadByte(p, count) != 0) count++; }
            byte[] raw = new byte[count];
            Marshal.Copy(p, raw, 0, count);
            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Has the same "ok" and "error" keys the core uses, so Ok and Str read both kinds of
        /// answer alike.
        /// </summary>
        private static Dictionary<string, object> Fail(string error)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", error } };
        }

        /// <summary>
        /// Takes ownership of p, which is freed in finally. A null pointer gives "no answer", and
        /// JSON that parses but isn't an object, such as an array, gives an error. Only
        /// FormatException is turned into a Fail, so any other exception still reaches the caller.
        /// </summary>
        private static Dictionary<string, object> Answer(IntPtr p)
        {
            try
            {
                string json = Utf8(p);
                return json == null
                    ? Fail("the core gave no answer")
                    : (Json.Parse(json) as Dictionary<string, object> ?? Fail("the core's answer wasn't an object"));
            }
            catch (FormatException e) { return Fail(e.Message); }
            finally { if (p != IntPtr.Zero) fennec_free(p); }
        }

        /// <summary>
        /// True only when "ok" is present and is the boolean true. A missing key, null or any other
        /// type counts as failure.
        /// </summary>
        public static bool Ok(Dictionary<string, object> j)
        {
            return j != null && j.TryGetValue("ok", out object v) && v is bool ok && ok;
        }

        /// <summary>
        /// Gives "" rather than null for a missing or non-string value, which is why callers test
        /// Length.
        /// </summary>
        public static string Str(Dictionary<string, object> j, string key)
        {
            return j != null && j.TryGetValue(key, out object v) && v is string s ? s : "";
        }

        /// <summary>
        /// Only a double value is read, and the cast cuts toward zero, so 12.9 becomes 12. Anything
        /// missing gives 0.
        /// </summary>
        public static long Num(Dictionary<string, object> j, string key)
        {
            return j != null && j.TryGetValue(key, out object v) && v is double d ? (long)d : 0L;
        }

        /// <summary>
        /// The trailing NUL lets the core read the text as a C string. Z("") is one zero byte, not
        /// null.
        /// </summary>
        private static byte[] Z(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
        /// <summary>
        /// A null array gives length 0, so a missing store reaches the core as null with zero
        /// length.
        /// </summary>
        private static UIntPtr Len(byte[] b) { return new UIntPtr(b == null ? 0u : (uint)b.Length); }

        /// <summary>
        /// Any failure, including a missing file or folder, gives null, which the core calls then
        /// take as "no store".
        /// </summary>
        private static byte[] Read(string name)
        {
            try { return File.ReadAllBytes(Path.Combine(Folder, name)); }
            catch (Exception) { return null; }
        }

        // Written beside the store first, then swapped in whole.
        private static void Write(string name, byte[] data)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, name);
            // The temporary name includes the thread id, so two threads writing the same store
            // never share one temporary file.
            string next = path + "." + Thread.CurrentThread.ManagedThreadId.ToString() + ".new";
            try
            {
                File.WriteAllBytes(next, data);
                // Replace swaps in the whole file, so a reader sees either the old store or the
                // new one. Move is used the first time, when there is nothing to replace.
                if (File.Exists(path)) File.Replace(next, path, null);
                else File.Move(next, path);
            }
            catch (Exception)
            {
                // After a failed write the old store stays as it was, and the caller is not told.
                try { File.Delete(next); } catch (Exception) { }
            }
        }

        public static void Log(string line)
        {
            // Logging is off unless FENNEC_LOG was "1" when the class was first used.
            if (LogFile == null) return;
            // LogLock keeps lines from different threads from interleaving. Write errors are
            // ignored.
            try { lock (LogLock) { Directory.CreateDirectory(Folder); File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff ") + line + "\r\n"); } }
            catch (Exception) { }
        }
        /// <summary>
        /// Every read and rewrite of pages.bin (Keep, Fetch's fallback and Clear) runs under this
        /// lock, so additions are not lost to each other.
        /// </summary>
        private static readonly object PagesLock = new object();
        private static readonly object LogLock = new object();
        /// <summary>
        /// SyncNames reads and sets this under Lock.
        /// </summary>
        private static DateTime lastSync = DateTime.MinValue;
        /// <summary>
        /// Read once, when the type is set up, so changing the variable later has no effect.
        /// </summary>
        private static readonly string LogFile = Environment.GetEnvironmentVariable("FENNEC_LOG") == "1"
            ? Path.Combine(Folder, "fennec.log") : null;

        private static void Start()
        {
            // A second caller that arrives during loading waits here, then sees started and
            // returns.
            lock (Lock)
            {
                if (started) return;
                started = true;
                DateTime t0 = DateTime.UtcNow;
                // Without the live mark, stores left from before are cleared once.
                string live = Path.Combine(Folder, "live");
                // Without the live mark, old stores are deleted and the mark is written, so this
                // happens once per data folder.
                if (!File.Exists(live))
                {
                    foreach (string stale in new[] { "zone.bin", "directory.bin", "directory.synced", "relays.bin" })
                        try { File.Delete(Path.Combine(Folder, stale)); } catch (Exception) { }
                    try { File.WriteAllBytes(live, new byte[0]); } catch (Exception) { }
                }

                // Copies old stores from the program folder only when the new store is missing, so
                // an existing store is never overwritten.
                foreach (var migrate in new[] {
                    new { Store = "zone.bin", Old = "fennec-zone.bin" },
                    new { Store = "directory.bin", Old = "fennec-directory.bin" } })
                {
                    string old = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, migrate.Old);
                    if (Read(migrate.Store) == null && File.Exists(old)) Write(migrate.Store, File.ReadAllBytes(old));
                }
                // A missing store reaches the core as null with zero length.
                byte[] storedZone = Read("zone.bin");
                fennec_set_zone(storedZone, Len(storedZone));
                byte[] directory = Read("directory.bin");
                fennec_set_directory(directory, Len(directory));
                fennec_set_network(Z(""));
                byte[] relays = Read("relays.bin");
                // Relays are imported only when a saved export exists, and the import's result is
                // ignored.
                if (relays != null) fennec_relays_import(relays, Len(relays));
                Log(string.Format("core: loaded in {0} ms", (int)(DateTime.UtcNow - t0).TotalMilliseconds));
                // Set last, after every store has been handed to the core.
                ready = true;   // open pages now
            }
        }

        public static void Save()
        {
            // Does nothing before Start. relays.bin is read back by the next Start.
            if (!started) return;
            IntPtr p = fennec_relays_export(out UIntPtr len);
            // The length is cast to int, and the bytes are copied out before the core's buffer is
            // released in finally.
            try { if (p != IntPtr.Zero) { byte[] b = new byte[(int)len.ToUInt32()]; Marshal.Copy(p, b, 0, b.Length); Write("relays.bin", b); } }
            finally { fennec_free_bytes(p, len); }
        }

        public static void Clear()
        {
            // Drops every saved copy. After this Status reports none and Fetch has nothing to fall
            // back on.
            lock (PagesLock) { try { File.Delete(Path.Combine(Folder, "pages.bin")); } catch (Exception) { } }
        }

        // The broadcast address of every network this machine is on, plus loopback.
        private static string Targets()
        {
            List<string> found = new List<string>();
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                    if (adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        foreach (UnicastIPAddressInformation a in adapter.GetIPProperties().UnicastAddresses)
                            if (a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null)
                            {
                                byte[] ip = a.Address.GetAddressBytes(), mask = a.IPv4Mask.GetAddressBytes();
                                // ~mask[i] is an int, and casting the OR back to byte keeps the
                                // low eight bits, so each part stays between 0 and 255.
                                found.Add(string.Join(".", Enumerable.Range(0, 4).Select(i => (byte)(ip[i] | ~mask[i]))));
                            }
            }
            catch (Exception) { }
            // If listing adapters fails, loopback (and the probe, if set) is still sent.
            found.Add("127.0.0.1");
            string probe = Environment.GetEnvironmentVariable("FENNEC_PROBE");   // a fake server on the same machine, while testing
            if (!string.IsNullOrWhiteSpace(probe)) found.Add(probe.Trim());
            // Distinct drops duplicates, for example two adapters on the same network.
            return string.Join(",", found.Distinct());
        }

        /// <summary>Fetch a fp:// page. The dictionary's `copy` is set when only a saved copy was reachable, `why` says what stopped the network.</summary>
        public static Dictionary<string, object> Fetch(string url)
        {
            Start();
            string targets = Targets();
            // The first attempt uses the names the core already has.
            Dictionary<string, object> result = Answer(fennec_fetch_url(Z(targets), Z(url)));
            // A name the zone doesn't know yet: sync the names, then try once more.
            if (!Ok(result) && Str(result, "step") == "name" && SyncNames(targets))
                result = Answer(fennec_fetch_url(Z(targets), Z(url)));
            // Newer names the fetch brought back are kept.
            string arrived = Str(result, "names");
            // The names come as base64. They are saved and loaded into the core, then removed so
            // callers don't get the blob.
            if (arrived.Length > 0) { byte[] names = Convert.FromBase64String(arrived); Write("zone.bin", names); fennec_set_zone(names, Len(names)); result.Remove("names"); Log("names: newer names kept"); }
            if (Ok(result))
            {
                string saved = Str(result, "saved");
                // The page the core returns under "saved" is added to pages.bin for offline use.
                if (saved.Length > 0) Keep(Convert.FromBase64String(saved));
                // Not forced, so this only starts a refresh when the six-hour and ten-minute
                // limits allow.
                RefreshDirectory(targets, false);
                return result;
            }

            // Only when the network couldn't be reached does a saved copy stand in.
            string reason = Str(result, "step");
            // Any other failed step, such as "name", returns the network's answer unchanged.
            if (reason != "discovery" && reason != "send") return result;
            Dictionary<string, object> copy;
            // The store is read and searched under PagesLock so a Keep that is running cannot
            // change it halfway.
            lock (PagesLock) { byte[] store = Read("pages.bin"); copy = Answer(fennec_pages_open_url(store, Len(store), Z(url))); }
            if (!Ok(copy)) return result;
            // The saved copy is marked as one, and carries the network's error text as the reason.
            copy["copy"] = true; copy["why"] = Str(result, "error");
            return copy;
        }

        /// <summary>
        /// The core merges the copy into the store and returns the whole larger store as base64,
        /// which replaces pages.bin. Nothing is written when the call fails or returns no store.
        /// </summary>
        private static void Keep(byte[] copy)
        {
            lock (PagesLock)
            {
                byte[] store = Read("pages.bin");
                Dictionary<string, object> result = Answer(fennec_pages_add(store, Len(store), copy, Len(copy)));
                string grown = Str(result, "store");
                if (Ok(result) && grown.Length > 0) Write("pages.bin", Convert.FromBase64String(grown));
            }
        }

        // At most once every thirty seconds, whatever asks.
        private static bool SyncNames(string targets)
        {
            // The time is stamped before asking, so a failed sync also blocks the next thirty
            // seconds. After a failure at 0 s, a name failure at 20 s returns false at once and
            // the fetch is not retried.
            lock (Lock) { if (DateTime.UtcNow - lastSync < TimeSpan.FromSeconds(30)) return false; lastSync = DateTime.UtcNow; }
            byte[] store = Read("zone.bin");
            Log("names: asking at " + targets);
            Dictionary<string, object> names = Answer(fennec_sync_names(Z(targets), store, Len(store)));
            Log(string.Format("names: ok={0} {1} {2} update {3} to {4}",
                Ok(names), Str(names, "step"), Str(names, "error"), Num(names, "seq_before"), Num(names, "seq_after")));
            string fresh = Str(names, "zone");
            // True only when the core is ok and sent a zone. Fetch and Download take true as a
            // sign that a retry is worthwhile.
            if (!Ok(names) || fresh.Length == 0) return false;
            byte[] zone = Convert.FromBase64String(fresh);
            Write("zone.bin", zone);
            fennec_set_zone(zone, Len(zone));
            // New names always ask for a directory refresh, though the ten-minute limit still
            // applies.
            RefreshDirectory(targets, true);
            return true;
        }

        /// <summary>
        /// Kept in memory only, so it resets when the program restarts. The mark file is what
        /// survives.
        /// </summary>
        private static DateTime lastDirectorySync = DateTime.MinValue;

        // Every six hours unless asked now, and never twice within ten minutes.
        private static void RefreshDirectory(string targets, bool now)
        {
            string mark = Path.Combine(Folder, "directory.synced");
            lock (Lock)
            {
                // The six-hour window uses the mark file's write time, so it lasts across
                // restarts. Even when now is true, a call within ten minutes of the last attempt
                // is skipped.
                DateTime synced = File.Exists(mark) ? File.GetLastWriteTimeUtc(mark) : DateTime.MinValue;
                if (!now && DateTime.UtcNow - synced < TimeSpan.FromHours(6)) return;
                if (DateTime.UtcNow - lastDirectorySync < TimeSpan.FromMinutes(10)) return;
                lastDirectorySync = DateTime.UtcNow;
            }
            // Runs on the thread pool, and the caller never waits for it. The ten-minute stamp is
            // already set even if this attempt fails.
            Task.Run(() =>
            {
                byte[] store = Read("directory.bin");
                Dictionary<string, object> directory = Answer(fennec_sync_directory(Z(targets), store, Len(store)));
                // An "issuer" failure ends the attempt without a log line or mark, so it can be
                // tried again after ten minutes.
                if (Str(directory, "step") == "issuer") return;
                Log(string.Format("gateways: ok={0} listed {1} usable {2} {3}",
                    Ok(directory), Num(directory, "listed"), Num(directory, "usable"), Str(directory, "error")));
                if (!Ok(directory)) return;
                // The mark is written on every ok answer, even one with no new directory, which
                // restarts the six-hour window.
                try { File.WriteAllBytes(mark, new byte[0]); } catch (Exception) { }
                string fresh = Str(directory, "directory");
                if (fresh.Length == 0) return;
                byte[] bytes = Convert.FromBase64String(fresh);
                Write("directory.bin", bytes);
                fennec_set_directory(bytes, Len(bytes));
            });
        }

        /// <summary>Download the file at a fp:// address to <paramref name="path"/>.</summary>
        public static Dictionary<string, object> Download(string url, string path)
        {
            Start();
            string targets = Targets();
            Dictionary<string, object> result = Answer(fennec_download_url(Z(targets), Z(url), Z(path)));
            // The same retry as a page: sync the names once, then try again.
            if (!Ok(result) && Str(result, "step") == "name" && SyncNames(targets)) result = Answer(fennec_download_url(Z(targets), Z(url), Z(path)));
            return result;
        }

        /// <summary>Post a form to a .pat site; the site's answer is returned untouched.</summary>
        public static Dictionary<string, object> PostForm(string action, Dictionary<string, object> fields)
        {
            Start();
            // The device description is the OS version and the browser's version. Version?. keeps
            // a null version from throwing.
            Dictionary<string, object> device = new Dictionary<string, object>
                { { "model", "Windows " + Environment.OSVersion.Version?.ToString() }, { "app", "browser " + BrowserForm.Version } };
            // Not checked with Ok, so the site's answer reaches the caller as it came.
            return Answer(fennec_post_form(Z(Targets()), Z(action), Z(Json.Write(fields)), Z(Json.Write(device))));
        }

        /// <summary>One call to any .pat site: <paramref name="method"/>, <paramref name="path"/> and <paramref name="body"/>,
        /// waiting up to <paramref name="waitMs"/>. Whether a reply is good is the site's to say.</summary>
        public static Dictionary<string, object> Request(string method, string path, string body, int waitMs)
        {
            Start();
            // No name sync and no retry here, unlike Fetch and Download.
            return Answer(fennec_site_request(Z(Targets()), Z(method), Z(path), Z(body), waitMs));
        }

        /// <summary>The .pat sites the core last listed.</summary>
        public static volatile string[] Known = new string[0];

        public static string[] Sites()
        {
            Start();
            // If the answer has no "sites" list, Known becomes empty. Entries that aren't strings
            // are dropped.
            List<object> listed = Answer(fennec_sites()).TryGetValue("sites", out object v) ? v as List<object> : null;
            return Known = (listed ?? new List<object>()).OfType<string>().ToArray();
        }

        /// <summary>A short human line: how many names, how fresh, how many kept pages.</summary>
        public static string Status()
        {
            Start();
            byte[] store = Read("zone.bin");
            // The core describes the zone on disk, not necessarily the one it holds in memory.
            Dictionary<string, object> zone = Answer(fennec_zone(store, Len(store))).TryGetValue("zone", out object v)
                ? v as Dictionary<string, object> : null;
            if (zone == null) return "The names couldn't be read.";
            string age = Str(zone, "age_text");
            long pages = 0;
            // Rounds up to whole KB: 1 byte gives 1 and 1025 bytes gives 2. A missing file throws
            // and leaves the count at 0.
            try { pages = (new FileInfo(Path.Combine(Folder, "pages.bin")).Length + 1023) / 1024; } catch (Exception) { }
            // With 1200 names, update 57, no age text and no pages, this gives "1200 names, update
            // 57. No saved copies of pages yet."
            return string.Format("{0} names, update {1}.{2} ", Num(zone, "names"),
                                 Num(zone, "seq"), age.Length > 0 ? " " + age : "")
                 + (pages > 0 ? string.Format("Saved copies of pages: {0} KB.", pages) : "No saved copies of pages yet.");
        }

        // ---- addresses ---------------------------------------------------------

        /// <summary>Host and rest of a fp:// address, or none for a web one.</summary>
        public static (string Host, string Path)? Split(string url)
        {
            string s = (url ?? "").Trim();
            if (!s.StartsWith("fp://", StringComparison.OrdinalIgnoreCase)) return null;
            string body = s.Substring(5);
            int cut = body.IndexOfAny(new[] { '/', '?', '#' });
            string host = (cut < 0 ? body : body.Substring(0, cut)).ToLowerInvariant().TrimEnd('.');
            string path = cut < 0 ? "/" : body.Substring(cut);
            if (!path.StartsWith("/", StringComparison.Ordinal)) path = "/" + path;
            return host.Length == 0 ? null : (host, path);
        }

        public static string Normal(string url)
        {
            var split = Split(url);
            return split == null ? (url ?? "").Trim() : "fp://" + split.Value.Host + split.Value.Path;
        }

        /// <summary>What the bar shows: the address without its scheme, nothing else changed.</summary>
        public static string Short(string url)
        {
            var split = Split(url);
            return split == null ? url ?? "" : split.Value.Host + (split.Value.Path == "/" ? "" : split.Value.Path);
        }

        /// <summary>True for an address that ends in a sha256 id.</summary>
        public static bool IsDownload(string url) { return Regex.IsMatch((url ?? "").Trim(), "#sha256=[0-9a-fA-F]{64}$"); }

        public static string When(long unix)
        {
            // Zero or negative gives a fixed phrase. Otherwise the time is shown in local time.
            return unix <= 0 ? "an unknown time" : DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("d MMM yyyy, HH:mm");
        }
    }
}
