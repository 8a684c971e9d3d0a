// A stand-in for the Microsoft.Web.WebView2 package (Core assembly): the Edge renderer and its host
// program can't run here. These are the package's small types, with only the members SolteBex uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    // The enums carry the package's values, for the members used.
    public enum CoreWebView2PreferredColorScheme { Dark = 2 }
    public enum CoreWebView2NavigationKind { Reload = 0, BackOrForward = 1, NewDocument = 2 }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow = 0, Cancel = 1, Default = 2 }
    public enum CoreWebView2WebResourceContext { All = 0 }
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, CertificateCommonNameIsIncorrect = 1, CertificateExpired = 2, ClientCertificateContainsErrors = 3,
        CertificateRevoked = 4, CertificateIsInvalid = 5, ServerUnreachable = 6, Timeout = 7,
        ErrorHttpInvalidServerResponse = 8, ConnectionAborted = 9, ConnectionReset = 10, Disconnected = 11,
        CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14, RedirectFailed = 15
    }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

    // Only named by the options constructor's signature.
    public class CoreWebView2CustomSchemeRegistration { }

    public class CoreWebView2EnvironmentOptions
    {
        internal readonly string Arguments;

        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
            // Only additionalBrowserArguments is kept. Language, target version, single sign-on
            // and scheme registrations are ignored, where the real options keep them as
            // properties.
            Arguments = additionalBrowserArguments ?? "";
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        /// <summary>
        /// The default user agent is this fixed string, not the one the real WebView2 runtime
        /// reports.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in/1.0.2903.40";
    }

    public class CoreWebView2Profile
    {
        private readonly CoreWebView2Environment env;
        internal CoreWebView2Profile(CoreWebView2Environment env) { this.env = env; }

        // Kept; pages are drawn without their styles, so it changes nothing here.
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }

        public System.Threading.Tasks.Task ClearBrowsingDataAsync()
        {
            // The store is cleared at once and the task returned has already completed, where the
            // real call finishes its work later.
            env.Clear();
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    public class CoreWebView2Deferral
    {
        private Action done;
        internal CoreWebView2Deferral(Action done) { this.done = done; }

        public void Complete()
        {
            var run = done;
            done = null;
            run?.Invoke();
        }
    }

    public class CoreWebView2Certificate
    {
        private readonly byte[] der;
        internal CoreWebView2Certificate(byte[] der, IReadOnlyList<string> chain) { this.der = der; PemEncodedIssuerCertificateChain = chain; }

        internal static string Pem(byte[] der) => "-----BEGIN CERTIFICATE-----\n" +
            Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";

        public string ToPemEncoding() => Pem(der);

        // As the engine gives it: the certificate itself, then the issuers the server sent.
        public IReadOnlyList<string> PemEncodedIssuerCertificateChain { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        /// <summary>
        /// Only the address is carried here, where the real request also has its method, headers
        /// and content.
        /// </summary>
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal readonly Stream Content;
        internal readonly int StatusCode;
        internal readonly string Headers;

        internal CoreWebView2WebResourceResponse(Stream content, int status, string headers)
        {
            Content = content;
            StatusCode = status;
            Headers = headers ?? "";
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(ulong id, string uri, bool user, bool redirected, CoreWebView2NavigationKind kind)
        {
            NavigationId = id; Uri = uri; IsUserInitiated = user; IsRedirected = redirected; NavigationKind = kind;
        }
        public ulong NavigationId { get; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool IsRedirected { get; }
        public CoreWebView2NavigationKind NavigationKind { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool ok, int status, CoreWebView2WebErrorStatus error)
        {
            NavigationId = id; IsSuccess = ok; HttpStatusCode = status; WebErrorStatus = error;
        }
        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs { internal CoreWebView2ContentLoadingEventArgs() { } }
    public class CoreWebView2SourceChangedEventArgs : EventArgs { internal CoreWebView2SourceChangedEventArgs() { } }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        internal CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private readonly Action<CoreWebView2NewWindowRequestedEventArgs> then;
        internal bool Deferred;
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user, Action<CoreWebView2NewWindowRequestedEventArgs> then)
        {
            Uri = uri; IsUserInitiated = user; this.then = then;
        }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            Deferred = true;
            return new CoreWebView2Deferral(() => then(this));
        }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        internal CoreWebView2ServerCertificateErrorDetectedEventArgs(string uri, CoreWebView2Certificate certificate)
        {
            RequestUri = uri; ServerCertificate = certificate;
        }
        public string RequestUri { get; }
        public CoreWebView2Certificate ServerCertificate { get; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    // Never raised: no renderer process runs here, so none fails.
    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        private CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }
}
