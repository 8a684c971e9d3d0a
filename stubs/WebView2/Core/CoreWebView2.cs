// A stand-in for the Microsoft.Web.WebView2 package (Core assembly): the Edge renderer and its host
// program can't run here. One view's navigation: it raises the engine's events on the UI thread in the
// engine's order, fetches through its environment, keeps the back/forward list and hands the document to
// its PageView.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Runs one view's navigations without a renderer. Each navigation gets an id and raises
    /// NavigationStarting on the UI thread. about and data URIs resolve at once, while http(s) is
    /// fetched by the environment on a worker thread. The navigation then commits to the history
    /// list and the PageView, or it fails with a status. A newer navigation, Stop or a cancelled
    /// start ends the one that is running.
    /// </summary>
    public class CoreWebView2
    {
        private readonly CoreWebView2Environment env;
        private readonly SynchronizationContext ui;
        internal readonly PageView View;
        private readonly List<string> history = new List<string>();
        private int at = -1;
        private ulong ids, running;
        private readonly List<Regex> filters = new List<Regex>();
        internal readonly List<string> Scripts = new List<string>();

        internal CoreWebView2(CoreWebView2Environment env)
        {
            this.env = env;
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            Profile = new CoreWebView2Profile(env);
            View = new PageView(this) { Dock = DockStyle.Fill };
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "about:blank";
        public bool CanGoBack => at > 0;
        public bool CanGoForward => at < history.Count - 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> DocumentTitleChanged;
        // Never raised: no script runs here to close a window, and no renderer process to fail.
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri) => Begin(uri, CoreWebView2NavigationKind.NewDocument, -1);

        public void NavigateToString(string htmlContent) =>
            Begin("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)),
                CoreWebView2NavigationKind.NewDocument, -1);

        public void GoBack() { if (CanGoBack) Begin(history[at - 1], CoreWebView2NavigationKind.BackOrForward, at - 1); }

        public void GoForward() { if (CanGoForward) Begin(history[at + 1], CoreWebView2NavigationKind.BackOrForward, at + 1); }

        public void Reload() { if (at >= 0) Begin(history[at], CoreWebView2NavigationKind.Reload, at); }

        public void Stop()
        {
            ulong id = running;
            if (id != 0) ui.Post(_ => Fail(id, CoreWebView2WebErrorStatus.OperationCanceled), null);
        }

        /// <summary>
        /// ResourceContext is ignored here, and the filters are checked only for the top-level
        /// document fetch in Load. WebView2 filters by context and also raises WebResourceRequested
        /// for the page's subresources.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));

        // There is no script engine here: the script is kept and logged, and its result is JSON null.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            Console.WriteLine("WebView2 stand-in: no script engine; kept the script: " + javaScript);
            return Task.FromResult("null");
        }

        /// <summary>
        /// WebView2 opens the browser's own download list; this stub shows a plain WinForms window
        /// that lists the files this environment saved.
        /// </summary>
        public void OpenDefaultDownloadDialog()
        {
            var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            lock (env.Downloads) list.Items.AddRange(env.Downloads.ToArray<object>());
            if (list.Items.Count == 0) list.Items.Add("Nothing downloaded yet");
            var window = new Form { Text = "Downloads", Width = 520, Height = 300, StartPosition = FormStartPosition.CenterScreen };
            window.Controls.Add(list);
            window.Show();
        }

        // A link or a form of the page, clicked by the person.
        internal void Follow(string uri, bool blank)
        {
            if (!blank) { Navigate(uri); return; }
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri, true, a => ui.Post(_ => a.NewWindow?.Navigate(a.Uri), null));
            NewWindowRequested?.Invoke(this, e);
            // When no handler sets NewWindow, nothing opens in this stub, while WebView2 opens a
            // popup window of its own unless the request is marked handled.
            if (!e.Deferred) e.GetDeferral().Complete();
        }

        // A new navigation ends the one still running; target is the history entry it goes to.
        private void Begin(string uri, CoreWebView2NavigationKind kind, int target)
        {
            if (running != 0) Fail(running, CoreWebView2WebErrorStatus.OperationCanceled);
            ulong id = running = ++ids;
            ui.Post(_ => Start(id, uri, kind, target), null);
        }

        private bool Starting(ulong id, string uri, bool redirected, CoreWebView2NavigationKind kind)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(id, uri, true, redirected, kind);
            NavigationStarting?.Invoke(this, e);
            return !e.Cancel;
        }

        private void Start(ulong id, string uri, CoreWebView2NavigationKind kind, int target)
        {
            if (id != running) return;
            if (!Starting(id, uri, false, kind)) { Fail(id, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            int colon = uri.IndexOf(':');
            string scheme = colon > 0 ? uri.Substring(0, colon).ToLowerInvariant() : "";
            if (scheme == "about" || scheme == "data")
            {
                string html = "";
                int comma = uri.IndexOf(',');
                if (scheme == "data" && comma > 0)
                    html = uri.Substring(0, comma).EndsWith(";base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(uri.Substring(comma + 1)))
                        : Uri.UnescapeDataString(uri.Substring(comma + 1));
                Commit(id, uri, html, 200, kind, target);
            }
            else if (scheme == "http" || scheme == "https") Task.Run(() => Load(id, uri, kind, target));
            else
            {
                // Nothing on this machine opens other schemes, so only the event tells of it.
                running = 0;
                LaunchingExternalUriScheme?.Invoke(this, new CoreWebView2LaunchingExternalUriSchemeEventArgs(uri, true));
            }
        }

        private T OnUi<T>(Func<T> f)
        {
            T result = default(T);
            ui.Send(_ => result = f(), null);
            return result;
        }

        // Off the UI thread: fetches, following redirects, and commits or fails on the UI thread.
        private void Load(ulong id, string uri, CoreWebView2NavigationKind kind, int target)
        {
            try
            {
                for (int hops = 0; ; hops++)
                {
                    var address = new Uri(uri);
                    CoreWebView2Environment.Answer answer = null;
                    if (filters.Any(f => f.IsMatch(uri)))
                        answer = OnUi(() =>
                        {
                            var e = new CoreWebView2WebResourceRequestedEventArgs(uri);
                            WebResourceRequested?.Invoke(this, e);
                            return e.Response == null ? null : CoreWebView2Environment.From(e.Response);
                        });
                    if (answer == null)
                    {
                        answer = env.Fetch(address, Settings.UserAgent, e => OnUi(() =>
                        {
                            ServerCertificateErrorDetected?.Invoke(this, e);
                            return e.Action;
                        }));
                        env.Keep(address, answer);
                    }
                    if (id != running) return;
                    string location = answer.Header("Location");
                    if (answer.Status >= 300 && answer.Status < 400 && location.Length > 0)
                    {
                        if (hops == 20) throw new CoreWebView2Environment.Failure(CoreWebView2WebErrorStatus.RedirectFailed);
                        uri = new Uri(address, location).AbsoluteUri;
                        if (!OnUi(() => id == running && Starting(id, uri, true, kind)))
                            throw new CoreWebView2Environment.Failure(CoreWebView2WebErrorStatus.OperationCanceled);
                        continue;
                    }
                    if (answer.Header("Content-Disposition").StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                    {
                        // WebView2 raises DownloadStarting and shows its download UI; this stub
                        // writes the file without either and only logs the path.
                        Console.WriteLine("WebView2 stand-in: downloaded " + env.Save(address, answer));
                        throw new CoreWebView2Environment.Failure(CoreWebView2WebErrorStatus.ConnectionAborted);
                    }
                    Match charset = Regex.Match(answer.Header("Content-Type"), "charset=\"?([\\w-]+)", RegexOptions.IgnoreCase);
                    string text;
                    try { text = Encoding.GetEncoding(charset.Success ? charset.Groups[1].Value : "utf-8").GetString(answer.Body); }
                    catch (ArgumentException) { text = Encoding.UTF8.GetString(answer.Body); }
                    // Only HTML is read as a page; any other text is shown as it is.
                    string html = answer.Header("Content-Type").IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0 || answer.Header("Content-Type").Length == 0
                        ? text : answer.Header("Content-Type").StartsWith("text/", StringComparison.OrdinalIgnoreCase) ? "<pre>" + WebUtility.HtmlEncode(text) + "</pre>" : "";
                    int status = answer.Status;
                    ui.Post(_ => Commit(id, uri, html, status, kind, target), null);
                    return;
                }
            }
            catch (CoreWebView2Environment.Failure f) { ui.Post(_ => Fail(id, f.Status), null); }
            catch (Exception e)
            {
                Console.Error.WriteLine("WebView2 stand-in: " + uri + ": " + e);
                ui.Post(_ => Fail(id, CoreWebView2WebErrorStatus.Unknown), null);
            }
        }

        private void Commit(ulong id, string uri, string html, int status, CoreWebView2NavigationKind kind, int target)
        {
            if (id != running) return;
            running = 0;
            if (kind == CoreWebView2NavigationKind.NewDocument)
            {
                history.RemoveRange(at + 1, history.Count - at - 1);
                history.Add(uri);
                at = history.Count - 1;
            }
            else history[at = target] = uri;
            Source = uri;
            View.Show(Html.Parse(html, uri));
            DocumentTitle = View.Page.Title;
            ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            HistoryChanged?.Invoke(this, null);
            DocumentTitleChanged?.Invoke(this, null);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, status < 400, status, CoreWebView2WebErrorStatus.Unknown));
        }

        private void Fail(ulong id, CoreWebView2WebErrorStatus status)
        {
            if (id != running) return;
            running = 0;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, false, 0, status));
        }
    }
}
