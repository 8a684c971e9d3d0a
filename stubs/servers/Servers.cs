// Stand-in for the servers the browser reaches: the zone server (zone.example), the homepage
// (homepage.example), the direct .pat sites lumen.crest and broken.pat, the clearnet site
// clearnet-stand-in.net, and (Gateway.cs) the PTLS/2 and PTL/1 gateway. Each listens on its own
// loopback address; the pages come from pages/<host>/, the zone and the update answer from data/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Syteto.Stubs
{
    public static class Servers
    {
        private static string Here, Certs;

        public static void Main(string[] args)
        {
            Here = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
            Certs = Path.Combine(Here, "..", "certs");
            X509Certificate2 web = Identity("web", "web_root"), lumen = Identity("lumen", "pat_ca"), broken = Identity("broken", "other_ca");
            Listen("127.0.0.2", 443, c => Web(c, web));
            Listen("127.0.0.3", 443, c => Web(c, lumen));
            Listen("127.0.0.3", 80, c => Web(c, null));
            Listen("127.0.0.4", 443, c => Web(c, broken));
            Listen("127.0.0.6", 443, c => Web(c, web));
            var gateway = new Gateway(Path.Combine(Here, "data"));
            Listen("127.0.0.5", 443, gateway.Secure);
            Listen("127.0.0.5", 80, gateway.Plain);
            Console.WriteLine("listening");
            Thread.Sleep(Timeout.Infinite);
        }

        // One thread per connection; the connection is closed when its handler returns.
        private static void Listen(string address, int port, Action<TcpClient> handle)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try { using (client) handle(client); }
                        catch (EndOfStreamException) { }
                        catch (Exception e) { Console.WriteLine(address + ":" + port + " " + e.Message); }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // A leaf certificate with its key and its issuer, as the TLS side sends them.
        private static X509Certificate2 Identity(string leaf, string issuer)
        {
            var parser = new X509CertificateParser();
            var chain = new[] { leaf, issuer }.Select(n =>
                new X509CertificateEntry(parser.ReadCertificate(File.ReadAllBytes(Path.Combine(Certs, n + ".pem"))))).ToArray();
            object key;
            using (var reader = new StreamReader(Path.Combine(Certs, leaf + ".key"))) key = new PemReader(reader).ReadObject();
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(leaf, new AsymmetricKeyEntry(key is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter)key), chain);
            var pfx = new MemoryStream();
            store.Save(pfx, "stub".ToCharArray(), new SecureRandom());
            return new X509Certificate2(pfx.ToArray(), "stub", X509KeyStorageFlags.Exportable);
        }

        // One GET or HEAD per connection, answered from the host's pages (or the data files).
        private static void Web(TcpClient client, X509Certificate2 certificate)
        {
            Stream stream = client.GetStream();
            if (certificate != null)
            {
                var tls = new SslStream(stream, false);
                tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                stream = tls;
            }
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 1] != 10 || head[head.Count - 3] != 10)
            {
                var b = stream.ReadByte();
                if (b < 0 || head.Count > 16384) return;
                head.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var request = lines[0].Split(' ');
            var host = lines.Where(l => l.StartsWith("host:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(5).Trim().Split(':')[0].ToLowerInvariant()).FirstOrDefault() ?? "";
            var (status, type, body) = request.Length == 3 ? Answer(host, request[1]) : (400, "text/plain", new byte[0]);
            // A 302 carries its Location where other answers carry their type.
            var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 302 ? "Found" : status == 404 ? "Not Found" : "Bad Request")}\r\n" +
                $"{(status == 302 ? "Location" : "Content-Type")}: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
            if (request[0] != "HEAD") stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        // What a host has at a path: the zone and the update answer, else a file of its pages; a
        // file named <page>.302 sends the browser on to the address it holds.
        public static (int Status, string Type, byte[] Body) Answer(string host, string path)
        {
            path = path.Split('?')[0];
            if (host == "zone.example" && path == "/v1/zone") return File200(Path.Combine(Here, "data", "zone.json"));
            if (host == "homepage.example" && path == "/v1/latest") return File200(Path.Combine(Here, "data", "latest.json"));
            var pages = Path.Combine(Here, "pages");
            var file = Path.GetFullPath(Path.Combine(pages, host, path == "/" ? "index.html" : path.TrimStart('/')));
            if (file.StartsWith(pages + "/") && File.Exists(file + ".302")) return (302, File.ReadAllText(file + ".302").Trim(), new byte[0]);
            if (host.Length == 0 || !file.StartsWith(pages + "/") || !File.Exists(file))
                return (404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><head><title>Not found</title></head><body><p>Nothing at " + WebUtility.HtmlEncode(path) + "</p></body></html>"));
            return File200(file);
        }

        private static (int, string, byte[]) File200(string file)
        {
            var type = file.EndsWith(".json") ? "application/json" : file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
            return (200, type, File.ReadAllBytes(file));
        }
    }
}
