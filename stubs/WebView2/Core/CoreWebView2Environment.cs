// A stand-in for the Microsoft.Web.WebView2 package (Core assembly): the Edge renderer and its host
// program can't run here. The environment is this stand-in's network side: it routes every http(s)
// request as the PAC named by --proxy-pac-url says (run with Jint), speaks HTTP/1.1 itself, checks TLS
// certificates against the system store and the --ignore-certificate-errors-spki-list hashes, and keeps
// the cookies, the hosts whose certificate was allowed and the files downloaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Serves each fetch over a raw TCP connection, either directly or through the proxy the PAC
    /// names, with a CONNECT tunnel for https. It then runs TLS, sends a hand-written HTTP/1.1 GET
    /// with the stored cookies, and parses the status line, the headers and a plain, sized or
    /// chunked body. Cookies and allowed hosts are kept only in memory and locked by gate.
    /// Downloaded files are written to disk, and their list is locked on itself.
    /// </summary>
    public class CoreWebView2Environment
    {
        private readonly string pacUrl;
        private readonly HashSet<string> spki;
        private readonly object gate = new object();
        private Jint.Engine pac;
        private readonly HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cookies live only in memory and start empty with each environment, whereas WebView2
        /// keeps them in the user data folder across runs.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();
        internal readonly List<string> Downloads = new List<string>();

        private CoreWebView2Environment(string arguments)
        {
            pacUrl = Argument(arguments, "--proxy-pac-url");
            spki = new HashSet<string>((Argument(arguments, "--ignore-certificate-errors-spki-list") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string Argument(string arguments, string name)
        {
            Match m = Regex.Match(arguments, "(?:^|\\s)" + name + "=(\\S+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            // Completes at once and ignores browserExecutableFolder, while WebView2 looks up and
            // starts its runtime there and fails when none is found.
            return Task.FromResult(new CoreWebView2Environment(options?.Arguments ?? ""));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
            new CoreWebView2WebResourceResponse(Content, StatusCode, Headers);

        internal void Clear()
        {
            lock (gate) cookies = new CookieContainer();
        }

        // "host:port" of the proxy the PAC names for this address, or null for DIRECT. The PAC is fetched
        // the first time it is needed, and again after a failed fetch.
        private string ProxyFor(Uri uri)
        {
            if (pacUrl == null) return null;
            lock (gate)
            {
                if (pac == null)
                {
                    try
                    {
                        using (var web = new WebClient { Proxy = null })
                            pac = new Jint.Engine().Execute(web.DownloadString(pacUrl));
                    }
                    catch (Exception e) { Console.Error.WriteLine("WebView2 stand-in: no PAC from " + pacUrl + ": " + e.Message); return null; }
                }
                string answer = pac.Invoke("FindProxyForURL", uri.AbsoluteUri, uri.Host).ToString();
                string first = answer.Split(';')[0].Trim();
                // Only the first entry of the PAC result counts, and SOCKS or HTTPS entries become
                // DIRECT. Chromium supports those entries and falls back through the list when one
                // fails.
                return first.StartsWith("PROXY ", StringComparison.OrdinalIgnoreCase) ? first.Substring(6).Trim() : null;
            }
        }

        internal sealed class Answer
        {
            public int Status;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];
            public string Header(string name) => Headers.TryGetValue(name, out string v) ? v : "";
        }

        internal sealed class Failure : Exception
        {
            public readonly CoreWebView2WebErrorStatus Status;
            public Failure(CoreWebView2WebErrorStatus status) : base(status.ToString()) { Status = status; }
        }

        // The answer the engine gives a page from memory (WebResourceRequested).
        internal static Answer From(CoreWebView2WebResourceResponse response)
        {
            var a = new Answer { Status = response.StatusCode };
            foreach (string line in response.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) a.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (response.Content != null)
                using (var mem = new MemoryStream()) { response.Content.CopyTo(mem); a.Body = mem.ToArray(); }
            return a;
        }

        // One GET, through the proxy the PAC names. ask raises ServerCertificateErrorDetected on the UI
        // thread and gives its Action.
        internal Answer Fetch(Uri uri, string agent, Func<CoreWebView2ServerCertificateErrorDetectedEventArgs, CoreWebView2ServerCertificateErrorAction> ask)
        {
            string proxy = ProxyFor(uri);
            bool https = uri.Scheme == "https";
            using (TcpClient tcp = proxy == null ? Connect(uri.Host, uri.Port)
                : Connect(proxy.Substring(0, proxy.LastIndexOf(':')), int.Parse(proxy.Substring(proxy.LastIndexOf(':') + 1))))
            {
                tcp.ReceiveTimeout = tcp.SendTimeout = 30000;
                Stream stream = tcp.GetStream();
                try
                {
                    if (https && proxy != null)
                    {
                        Write(stream, "CONNECT " + uri.Host + ":" + uri.Port + " HTTP/1.1\r\nHost: " + uri.Host + ":" + uri.Port + "\r\n\r\n");
                        // Any answer but 200 means the tunnel didn't open: a failed connection, not a page.
                        if (Head(stream, new Answer()) != 200) throw new Failure(CoreWebView2WebErrorStatus.CannotConnect);
                    }
                    if (https)
                    {
                        CoreWebView2WebErrorStatus refused = CoreWebView2WebErrorStatus.Unknown;
                        var tls = new SslStream(stream, false, (s, certificate, chain, errors) =>
                        {
                            if (errors == SslPolicyErrors.None) return true;
                            var leaf = new X509Certificate2(certificate);
                            string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Spki(leaf.RawData)));
                            lock (gate) if (spki.Contains(hash) || allowed.Contains(uri.Host)) return true;
                            var pems = new List<string> { CoreWebView2Certificate.Pem(leaf.RawData) };
                            if (chain != null)
                                pems.AddRange(chain.ChainElements.Cast<X509ChainElement>().Skip(1).Select(c => CoreWebView2Certificate.Pem(c.Certificate.RawData)));
                            var e = new CoreWebView2ServerCertificateErrorDetectedEventArgs(uri.AbsoluteUri, new CoreWebView2Certificate(leaf.RawData, pems));
                            if (ask(e) == CoreWebView2ServerCertificateErrorAction.AlwaysAllow)
                            {
                                lock (gate) allowed.Add(uri.Host);
                                return true;
                            }
                            refused = (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 ? CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
                                : DateTime.Now > leaf.NotAfter ? CoreWebView2WebErrorStatus.CertificateExpired
                                : CoreWebView2WebErrorStatus.CertificateIsInvalid;
                            return false;
                        });
                        // TLS 1.3 is not offered here, though the Edge renderer negotiates it.
                        try { tls.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false); }
                        catch (AuthenticationException) { throw new Failure(refused != CoreWebView2WebErrorStatus.Unknown ? refused : CoreWebView2WebErrorStatus.CertificateIsInvalid); }
                        stream = tls;
                    }
                    string cookie;
                    lock (gate) cookie = cookies.GetCookieHeader(uri);
                    // Each request asks for an uncompressed body and closes its connection, where
                    // the browser reuses connections, accepts compression and caches.
                    Write(stream, "GET " + (proxy != null && !https ? uri.AbsoluteUri : uri.PathAndQuery) + " HTTP/1.1\r\nHost: " + uri.Authority +
                        "\r\nUser-Agent: " + agent + "\r\nAccept: text/html,*/*\r\nAccept-Encoding: identity\r\n" +
                        (cookie.Length > 0 ? "Cookie: " + cookie + "\r\n" : "") + "Connection: close\r\n\r\n");
                    var answer = new Answer();
                    answer.Status = Head(stream, answer);
                    answer.Body = Body(stream, answer);
                    return answer;
                }
                catch (IOException) { throw new Failure(CoreWebView2WebErrorStatus.ConnectionReset); }
            }
        }

        private static TcpClient Connect(string host, int port)
        {
            IPAddress[] addresses;
            try { addresses = Dns.GetHostAddresses(host); }
            catch (SocketException) { throw new Failure(CoreWebView2WebErrorStatus.HostNameNotResolved); }
            var tcp = new TcpClient(addresses[0].AddressFamily);
            try
            {
                if (!tcp.ConnectAsync(addresses, port).Wait(15000)) throw new Failure(CoreWebView2WebErrorStatus.Timeout);
                return tcp;
            }
            catch (AggregateException e)
            {
                tcp.Dispose();
                var error = (e.InnerException as SocketException)?.SocketErrorCode;
                throw new Failure(error == SocketError.NetworkUnreachable || error == SocketError.HostUnreachable
                    ? CoreWebView2WebErrorStatus.ServerUnreachable : CoreWebView2WebErrorStatus.CannotConnect);
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static string Line(Stream stream)
        {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != '\n';)
            {
                if (b < 0) throw new Failure(line.Length == 0 ? CoreWebView2WebErrorStatus.Disconnected : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse);
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }

        // Reads a status line and its headers into answer, skipping 1xx answers; gives the status.
        private int Head(Stream stream, Answer answer)
        {
            for (; ; )
            {
                string[] status = Line(stream).Split(' ');
                if (status.Length < 2 || !status[0].StartsWith("HTTP/") || !int.TryParse(status[1], out int code))
                    throw new Failure(CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse);
                for (string line; (line = Line(stream)).Length > 0;)
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                    answer.Headers[name] = answer.Headers.ContainsKey(name) && name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)
                        ? answer.Headers[name] + "\n" + value : value;
                }
                if (code >= 200 || code < 100) return code;
                answer.Headers.Clear();
            }
        }

        private static byte[] Body(Stream stream, Answer answer)
        {
            var body = new MemoryStream();
            if (answer.Header("Transfer-Encoding").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                for (int size; (size = Convert.ToInt32(Line(stream).Split(';')[0].Trim(), 16)) > 0; Line(stream))
                    Copy(stream, body, size);
                return body.ToArray();
            }
            if (long.TryParse(answer.Header("Content-Length"), out long length)) Copy(stream, body, length);
            else stream.CopyTo(body);
            return body.ToArray();
        }

        private static void Copy(Stream from, Stream to, long count)
        {
            var chunk = new byte[65536];
            for (int n; count > 0; count -= n)
            {
                n = from.Read(chunk, 0, (int)Math.Min(chunk.Length, count));
                if (n <= 0) throw new Failure(CoreWebView2WebErrorStatus.ConnectionReset);
                to.Write(chunk, 0, n);
            }
        }

        internal void Keep(Uri uri, Answer answer)
        {
            foreach (string c in answer.Header("Set-Cookie").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                lock (gate) try { cookies.SetCookies(uri, c); } catch (CookieException) { }
        }

        // A response sent as an attachment is saved to ~/Downloads under a name not taken yet.
        internal string Save(Uri uri, Answer answer)
        {
            Match m = Regex.Match(answer.Header("Content-Disposition"), "filename=\"?([^\";]+)\"?");
            string name = Path.GetFileName(m.Success ? m.Groups[1].Value : uri.AbsolutePath);
            if (string.IsNullOrEmpty(name)) name = "download";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, name);
            for (int n = 2; File.Exists(target); n++)
                target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            File.WriteAllBytes(target, answer.Body);
            lock (Downloads) Downloads.Add(target);
            return target;
        }

        // The DER SubjectPublicKeyInfo inside a certificate: the seventh element of its TBS part when
        // the version is given.
        private static byte[] Spki(byte[] der)
        {
            int p = 0;
            Length(der, ref p);
            Length(der, ref p);
            if (der[p] == 0xA0) Skip(der, ref p);
            for (int i = 0; i < 5; i++) Skip(der, ref p);
            int start = p;
            Skip(der, ref p);
            return der.Skip(start).Take(p - start).ToArray();
        }

        private static void Skip(byte[] der, ref int p)
        {
            int length = Length(der, ref p);
            p += length;
        }

        // Steps over a tag and its length; gives the length.
        private static int Length(byte[] der, ref int p)
        {
            p++;
            int n = der[p++];
            if (n < 0x80) return n;
            int length = 0;
            for (int k = n & 0x7f; k > 0; k--) length = length << 8 | der[p++];
            return length;
        }
    }
}
