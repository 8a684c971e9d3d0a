// Stand-in for the PTLS gateway (127.0.0.5). On 443 it is the responder side of Ptls.NkInitiate
// (prologue "PTLS/2" and the key id) speaking the PTLS/2 frames that PtlsSession2 and PtlsStream
// read and write; on 80 it speaks PTL/1 as PtlsSession.Plain, Request and Body expect. It answers
// the zone's names, forwarded ones from their site, out of the pages folder, grants window
// credit as it takes the client's data, and echoes the bytes of an upgraded stream after its 101.
// For the bridge's error paths: an early request for /late.html is refused with "not early", and
// a request for /drop.html ends its session the first time its address (query and all) is seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Syteto.Pat;

namespace Syteto.Stubs
{
    public sealed class Gateway
    {
        private static readonly byte[] Empty = new byte[0];
        private readonly X25519PrivateKeyParameters key;
        private readonly byte[] pub, keyId;
        private readonly string zoneFile;
        private readonly HashSet<string> dropped = new HashSet<string>();

        public Gateway(string data)
        {
            var text = File.ReadAllLines(Path.Combine(data, "gateway.key")).First(l => !l.StartsWith("#"));
            key = new X25519PrivateKeyParameters(Convert.FromBase64String(text.Trim()), 0);
            pub = key.GeneratePublicKey().GetEncoded();
            keyId = Ptls.KeyId(pub);
            zoneFile = Path.Combine(data, "zone.json");
        }

        // The page for a name of the zone: from its forward's site, else from its own pages.
        private (int Status, string Type, byte[] Body) Serve(List<KeyValuePair<string, string>> fields)
        {
            var name = Field(fields, ":name") ?? "";
            PatZone.Parse(File.ReadAllText(zoneFile)).Names.TryGetValue(name, out PatRecord record);
            return Servers.Answer(record == null ? "" : Forward.SiteHost(record) ?? name, Field(fields, ":path") ?? "/");
        }

        private static List<KeyValuePair<string, string>> Fields(int status, string type, int length)
        {
            return new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>(":status", status.ToString()),
                new KeyValuePair<string, string>("content-type", type),
                new KeyValuePair<string, string>("content-length", length.ToString()) };
        }

        private static string Field(List<KeyValuePair<string, string>> fields, string name)
        {
            return fields.Where(f => f.Key == name).Select(f => f.Value).FirstOrDefault();
        }

        private static byte[] Read(Stream s, int n)
        {
            var b = new byte[n];
            for (var off = 0; off < n;)
            {
                var got = s.Read(b, off, n - off);
                if (got <= 0) throw new EndOfStreamException();
                off += got;
            }
            return b;
        }

        // One frame as it travels: a two-byte length, then its bytes.
        private static byte[] Framed(Stream s) { var n = Read(s, 2); return Read(s, (n[0] << 8) | n[1]); }

        private static byte[] U16(int n) { return new[] { (byte)(n >> 8), (byte)n }; }

        // PTL/1: "PTL1", then one request of unsealed frames (head, data..., end) and its answer.
        public void Plain(TcpClient client)
        {
            var net = client.GetStream();
            if (Encoding.ASCII.GetString(Read(net, 4)) != "PTL1") return;
            var head = Ptls.DecodeHead(Framed(net));
            while (Framed(net)[0] != Ptls.End) { }
            var (status, type, body) = Serve(head);
            var output = new MemoryStream();
            void Frame(byte[] f) { output.Write(U16(f.Length), 0, 2); output.Write(f, 0, f.Length); }
            Frame(Ptls.EncodeHead(Fields(status, type, body.Length)));
            for (var at = 0; at < body.Length && Field(head, ":method") != "HEAD"; at += Ptls.Chunk)
                Frame(new[] { Ptls.Data }.Concat(body.Skip(at).Take(Ptls.Chunk)).ToArray());
            Frame(new[] { Ptls.End });
            output.WriteTo(net);
        }

        // PTLS/2: the hello and message one, the reply, then the early frames and the sealed ones.
        public void Secure(TcpClient client)
        {
            var net = client.GetStream();
            var hello = Read(net, 15);
            if (Encoding.ASCII.GetString(hello, 0, 4) != "PTLS" || hello[4] != 2 || !hello.Skip(5).Take(8).SequenceEqual(keyId)) return;
            var msg1 = Read(net, (hello[13] << 8) | hello[14]);
            var s = new Noise(Encoding.ASCII.GetBytes("PTLS/2").Concat(keyId).ToArray());
            s.MixHash(pub);                           // s, the pre-message
            var re = msg1.Take(32).ToArray();
            s.MixHash(re);                            // e
            s.MixKey(Dh(key, re));                    // es
            var early = s.DecryptAndHash(msg1.Skip(32).ToArray());
            var e = new X25519PrivateKeyParameters(new SecureRandom());
            var mine = e.GeneratePublicKey().GetEncoded();
            s.MixHash(mine);                          // e
            s.MixKey(Dh(e, re));                      // ee
            var msg2 = mine.Concat(s.EncryptAndHash(Empty)).ToArray();
            var (receive, send) = s.Split();
            var reply = U16(msg2.Length).Concat(msg2).ToArray();
            net.Write(reply, 0, reply.Length);
            var link = new Link(this, net, send);
            try
            {
                for (var at = 0; at + 2 <= early.Length; at += 2 + ((early[at] << 8) | early[at + 1]))
                    if (!link.Take(early.Skip(at + 2).Take((early[at] << 8) | early[at + 1]).ToArray(), true)) return;
                while (link.Take(receive.Open(Empty, Framed(net)), false)) { }
            }
            finally { link.Close(); }
        }

        private static byte[] Dh(X25519PrivateKeyParameters mine, byte[] theirs)
        {
            var shared = new byte[32];
            var a = new X25519Agreement();
            a.Init(mine);
            a.CalculateAgreement(new X25519PublicKeyParameters(theirs, 0), shared, 0);
            return shared;
        }

        // One request on a session: its head, what it has sent, and the credit for the answer.
        private sealed class Request
        {
            public List<KeyValuePair<string, string>> Fields;
            public bool Upgraded, Gone;
            public int Credit = Ptls.UpWindow;
        }

        // One PTLS/2 session, from the gateway's side: frames from the client are taken on its
        // reader, answers go out on a thread each.
        private sealed class Link
        {
            private readonly Gateway gateway;
            private readonly Stream net;
            private readonly Ptls.CipherState send;
            private readonly Dictionary<int, Request> streams = new Dictionary<int, Request>();

            public Link(Gateway gateway, Stream net, Ptls.CipherState send) { this.gateway = gateway; this.net = net; this.send = send; }

            private void Write(byte[] frame)
            {
                lock (net)
                {
                    var body = send.Seal(Empty, frame);
                    net.Write(U16(body.Length), 0, 2);
                    net.Write(body, 0, body.Length);
                    net.Flush();
                }
            }

            // One frame from the client; false when the session is to end.
            public bool Take(byte[] frame, bool early)
            {
                var kind = frame[0];
                var id = (frame[1] << 24) | (frame[2] << 16) | (frame[3] << 8) | frame[4];
                var rest = frame.Skip(5).ToArray();
                Request r;
                lock (streams) streams.TryGetValue(id, out r);
                switch (kind)
                {
                    case Ptls.Head:
                        var fields = Ptls.DecodeHead(new[] { Ptls.Head }.Concat(rest).ToArray());
                        var path = Field(fields, ":path") ?? "";
                        if (path.StartsWith("/drop.html")) lock (gateway.dropped) if (gateway.dropped.Add(path)) return false;
                        if (early && path.StartsWith("/late.html")) { Write(Ptls.Frame2(Ptls.Reset, id, Encoding.UTF8.GetBytes("not early"))); break; }
                        r = new Request { Fields = fields };
                        lock (streams) streams[id] = r;
                        var upgrade = Field(fields, ":upgrade");
                        if (upgrade == null) break;
                        r.Upgraded = true;
                        Write(Ptls.Head2(id, new List<KeyValuePair<string, string>> {
                            new KeyValuePair<string, string>(":status", "101"),
                            new KeyValuePair<string, string>("upgrade", upgrade) }));
                        break;
                    case Ptls.Data:
                        if (r == null) break;
                        if (r.Upgraded) Write(Ptls.Frame2(Ptls.Data, id, rest));
                        Write(Ptls.Frame2(Ptls.Window, id, Ptls.U32(rest.Length)));
                        break;
                    case Ptls.End:
                        if (r == null) break;
                        if (r.Upgraded) { Write(Ptls.Frame2(Ptls.End, id)); Forget(id, r); }
                        else new Thread(() => Answer(id, r)) { IsBackground = true }.Start();
                        break;
                    case Ptls.Reset:
                        if (id == 0) return false;
                        if (r != null) Forget(id, r);
                        break;
                    case Ptls.Window:
                        if (r != null && rest.Length == 4)
                            lock (r) { r.Credit += (rest[0] << 24) | (rest[1] << 16) | (rest[2] << 8) | rest[3]; Monitor.PulseAll(r); }
                        break;
                    case Ptls.Ping:
                        Write(Ptls.Frame2(Ptls.Pong, 0, rest));
                        break;
                }
                return true;
            }

            private void Forget(int id, Request r)
            {
                lock (streams) streams.Remove(id);
                lock (r) { r.Gone = true; Monitor.PulseAll(r); }
            }

            public void Close()
            {
                lock (streams) foreach (var r in streams.Values) lock (r) { r.Gone = true; Monitor.PulseAll(r); }
            }

            // The answer's head, its body as the client's window lets it through, and its end.
            private void Answer(int id, Request r)
            {
                try
                {
                    var (status, type, body) = gateway.Serve(r.Fields);
                    Write(Ptls.Head2(id, Fields(status, type, body.Length)));
                    for (var at = 0; at < body.Length && Field(r.Fields, ":method") != "HEAD";)
                    {
                        int n;
                        lock (r)
                        {
                            while (r.Credit <= 0 && !r.Gone) Monitor.Wait(r);
                            if (r.Gone) return;
                            n = Math.Min(Math.Min(body.Length - at, r.Credit), Ptls.Chunk);
                            r.Credit -= n;
                        }
                        Write(Ptls.Frame2(Ptls.Data, id, body.Skip(at).Take(n).ToArray()));
                        at += n;
                    }
                    Write(Ptls.Frame2(Ptls.End, id));
                }
                catch (Exception) { }
                finally { lock (streams) streams.Remove(id); }
            }
        }

        // The responder's handshake state, as Ptls keeps the initiator's.
        private sealed class Noise
        {
            private byte[] h, ck;
            private Ptls.CipherState c;

            public Noise(byte[] prologue)
            {
                var name = Encoding.ASCII.GetBytes("Noise_NK_25519_AESGCM_SHA256");
                h = new byte[32];
                Array.Copy(name, h, name.Length);
                ck = (byte[])h.Clone();
                MixHash(prologue);
            }
            public void MixHash(byte[] data) { using (var sha = SHA256.Create()) h = sha.ComputeHash(h.Concat(data).ToArray()); }
            public void MixKey(byte[] ikm) { var (next, k) = Hkdf2(ikm); ck = next; c = new Ptls.CipherState(k); }
            public byte[] EncryptAndHash(byte[] plain) { var d = c.Seal(h, plain); MixHash(d); return d; }
            public byte[] DecryptAndHash(byte[] data) { var p = c.Open(h, data); MixHash(data); return p; }
            public (Ptls.CipherState, Ptls.CipherState) Split() { var (a, b) = Hkdf2(Empty); return (new Ptls.CipherState(a), new Ptls.CipherState(b)); }

            private (byte[], byte[]) Hkdf2(byte[] ikm)
            {
                using (var temp = new HMACSHA256(new HMACSHA256(ck).ComputeHash(ikm)))
                {
                    var first = temp.ComputeHash(new byte[] { 1 });
                    return (first, temp.ComputeHash(first.Concat(new byte[] { 2 }).ToArray()));
                }
            }
        }
    }
}
