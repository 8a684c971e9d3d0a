/*
 * Bridges HTTP/1.1 requests arriving on an engine stream to a gateway over PTLS, a Noise NK
 * channel that carries many framed streams. A connection enters at Bridge, which reads each
 * request head with EngineReader and parses it into a Request. Exchange2 then sends HEAD, body and
 * END on a pooled session stream, and Respond2 writes the answer back as HTTP/1.1. A 101 hands the
 * connection to Switch, which shuttles raw bytes both ways. Unsecured connections take BridgePlain
 * instead: one request on a plain session, then close. The Noise handshake and the frame and field
 * encodings are exposed as static helpers for the session classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Syteto.Pat
{
    public static class Ptls
    {
        private static readonly byte[] NoiseName = Encoding.ASCII.GetBytes("Noise_NK_25519_AESGCM_SHA256");

        // The one-byte frame types
        public const byte Head = 1, Data = 2, End = 3, Reset = 4, Window = 5, Ping = 6, Pong = 7, Goaway = 8;
        /// <summary>
        /// Upper bound on an encoded HEAD as built by EncodeHead, type byte and count included.
        /// </summary>
        public const int MaxFrame = 65519;
        /// <summary>
        /// Largest piece EngineReader.Exactly hands to a sink at once, so a large body reaches the
        /// stream in bounded slices.
        /// </summary>
        public const int Chunk = 60000;

        public const int UpWindow = 262144;
        public const int GiveBack = 131072;
        public const int UpChunk = 16384;
        public const int MaxStreams = 64;
        /// <summary>
        /// Byte threshold from which MovesALot treats a request as large.
        /// </summary>
        public const int OwnSession = 32768;

        /// <summary>The identity of a gateway: the first eight bytes of the SHA-256 of its
        /// 32-byte X25519 public key.</summary>
        public static byte[] KeyId(byte[] publicKey)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(publicKey).Take(8).ToArray();
        }

        /// <summary>
        /// Hashes the concatenation of the parts in order, so Sha256(H, data) is SHA-256 of H
        /// followed by data.
        /// </summary>
        private static byte[] Sha256(params byte[][] parts)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(parts.SelectMany(p => p).ToArray());
        }

        /// <summary>
        /// HMAC-SHA256 over the parts joined in order; the key can be any length.
        /// </summary>
        private static byte[] Hmac(byte[] key, params byte[][] parts)
        {
            using (var mac = new HMACSHA256(key))
                return mac.ComputeHash(parts.SelectMany(p => p).ToArray());
        }

        /// <summary>
        /// Noise's two-output HKDF: temp = HMAC(ck, ikm), first = HMAC(temp, 0x01), second =
        /// HMAC(temp, first || 0x02). The handshake uses the pair as the next chaining key and a
        /// cipher key, and Split uses it as the two transport keys.
        /// </summary>
        private static (byte[], byte[]) Hkdf2(byte[] ck, byte[] ikm)
        {
            var temp = Hmac(ck, ikm);
            var first = Hmac(temp, new byte[] { 1 });
            return (first, Hmac(temp, first, new byte[] { 2 }));
        }

        /// <summary>An encrypt/decrypt state: one AES-GCM key and a nonce counter that counts up
        /// with every record.</summary>
        public sealed class CipherState
        {
            /// <summary>
            /// A 32-byte AES key taken from an HKDF output; the same key serves every record, and
            /// only the nonce changes.
            /// </summary>
            private readonly byte[] key;
            /// <summary>
            /// Record counter used as the nonce; each record sealed or opened must be matched on
            /// the other side in the same order, or decryption fails.
            /// </summary>
            public ulong N { get; private set; }
            public CipherState(byte[] key) { this.key = key; }

            private byte[] Nonce()
            {
                var n = new byte[12]; // four zero bytes, then the eight-byte big-endian count
                for (var k = 0; k < 8; k++) n[4 + k] = (byte)(N >> (56 - 8 * k));
                return n;
            }
            /// <summary>
            /// Builds a fresh GCM instance per record with a 128-bit tag. Sealing returns plaintext
            /// plus 16 tag bytes, and opening returns 16 fewer. N advances only after DoFinal
            /// succeeds, so a record that fails authentication leaves the counter where it was.
            /// </summary>
            private byte[] Run(bool encrypt, byte[] ad, byte[] input)
            {
                var g = new GcmBlockCipher(new AesEngine());
                g.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, Nonce(), ad));
                var output = new byte[g.GetOutputSize(input.Length)];
                var n = g.ProcessBytes(input, 0, input.Length, output, 0);
                n += g.DoFinal(output, n);
                N++;
                return n == output.Length ? output : output.Take(n).ToArray();
            }
            public byte[] Seal(byte[] ad, byte[] plain) => Run(true, ad, plain);
            /// <summary>
            /// Turns the library's tag-mismatch error into a PtlsException so callers deal with one
            /// error type.
            /// </summary>
            public byte[] Open(byte[] ad, byte[] sealedData)
            {
                try { return Run(false, ad, sealedData); }
                catch (InvalidCipherTextException)
                { throw new PtlsException("a PTLS record didn't decrypt"); }
            }
        }

        // The handshake's symmetric state: the handshake hash, the chaining key and the current key.
        private sealed class Symmetric
        {
            /// <summary>
            /// H is the running handshake hash, also used as associated data for every handshake
            /// record; Ck is the chaining key fed into each HKDF.
            /// </summary>
            public byte[] H, Ck;
            public CipherState C; // the current handshake key, once there is one
            public Symmetric(byte[] prologue)
            {
                // Noise starts H from the protocol name, zero-padded to 32 bytes because the name
                // is no longer than a hash, and Ck starts as a copy of H.
                H = new byte[32];
                Array.Copy(NoiseName, H, NoiseName.Length);
                Ck = (byte[])H.Clone();
                MixHash(prologue);
            }
            public void MixHash(byte[] data) => H = Sha256(H, data);
            /// <summary>
            /// Each DH result replaces the chaining key and installs a new handshake cipher whose
            /// counter starts at zero.
            /// </summary>
            public void MixKey(byte[] ikm)
            {
                var (nextCk, key) = Hkdf2(Ck, ikm);
                Ck = nextCk;
                C = new CipherState(key);
            }
            /// <summary>
            /// Before any MixKey the payload goes out as plaintext. Either way the bytes sent, not
            /// the plaintext, are hashed into H, and this must match DecryptAndHash on the peer.
            /// </summary>
            public byte[] EncryptAndHash(byte[] plain)
            {
                var ciphertext = C != null ? C.Seal(H, plain) : plain;
                MixHash(ciphertext);
                return ciphertext;
            }
            /// <summary>
            /// Hashes the received bytes, not the plaintext, so both sides' H stays identical; a
            /// tag failure throws before H changes.
            /// </summary>
            public byte[] DecryptAndHash(byte[] data)
            {
                var plain = C != null ? C.Open(H, data) : data;
                MixHash(data);
                return plain;
            }
            /// <summary>
            /// The first key belongs to the initiator's sending direction and the second to the
            /// responder's, with both counters at zero.
            /// </summary>
            public (CipherState Initiator, CipherState Responder) Split()
            {
                var (a, b) = Hkdf2(Ck, Array.Empty<byte>());
                return (new CipherState(a), new CipherState(b));
            }
        }

        /// <summary>What a finished handshake yields: the gateway's payload, the handshake hash
        /// and the two directions' states.</summary>
        public sealed class Handshake
        {
            /// <summary>
            /// Hash is the final handshake hash, which the two sides share and can use to bind
            /// later data to this handshake.
            /// </summary>
            public byte[] Payload, Hash;
            public CipherState Send, Receive;
        }

        /// <summary>Starts a Noise NK handshake to the gateway's pinned static key: returns message
        /// one and a function that takes the gateway's reply. A reply that won't decrypt means the
        /// gateway doesn't hold the pinned key.</summary>
        public static (byte[] Message1, Func<byte[], Handshake> Key) NkInitiate(
            byte[] prologue, byte[] remote, byte[] payload = null,
            X25519PrivateKeyParameters ephemeral = null)
        {
            // Both sides must give the same prologue, because it goes into H and any difference
            // makes the first authenticated record fail.
            var s = new Symmetric(prologue);
            s.MixHash(remote);                        // s, the pre-message
            // A caller-supplied ephemeral key allows fixed test vectors; otherwise a fresh random
            // key is made for each handshake.
            var e = ephemeral ?? new X25519PrivateKeyParameters(new SecureRandom());
            var mine = e.GeneratePublicKey().GetEncoded();
            s.MixHash(mine);                          // e
            s.MixKey(Dh(e, remote));                  // es
            // Message one is the 32-byte ephemeral public key followed by the payload sealed under
            // the es key, so it is 48 bytes longer than the payload.
            var message1 = mine.Concat(s.EncryptAndHash(payload ?? Array.Empty<byte>())).ToArray();
            // The returned function closes over s and e and advances them. Calling it a second
            // time continues from the already-advanced state instead of starting over.
            return (message1, msg2 =>
            {
                // 48 is the 32-byte ephemeral key plus a 16-byte GCM tag, the smallest reply that
                // can carry an empty sealed payload.
                if (msg2.Length < 48) throw new PtlsException("PTLS handshake reply too short");
                var theirs = msg2.Take(32).ToArray(); // e
                s.MixHash(theirs);
                s.MixKey(Dh(e, theirs));              // ee
                byte[] proven;
                // This record is sealed under a key derived from both es and ee, so only a holder
                // of the pinned static private key can produce it.
                try { proven = s.DecryptAndHash(msg2.Skip(32).ToArray()); }
                catch (PtlsException) { throw new PtlsException("the gateway didn't prove its key"); }
                // The initiator sends with the first split key and receives with the second.
                var (sending, returning) = s.Split();
                return new Handshake { Payload = proven, Send = sending, Receive = returning, Hash = s.H };
            });
        }

        /// <summary>
        /// X25519 between our private key and a 32-byte public key read from offset 0; the
        /// library's InvalidOperationException becomes a PtlsException.
        /// </summary>
        private static byte[] Dh(X25519PrivateKeyParameters key, byte[] publicKey)
        {
            var shared = new byte[32];
            try
            {
                var a = new X25519Agreement();
                a.Init(key);
                a.CalculateAgreement(new X25519PublicKeyParameters(publicKey, 0), shared, 0);
            }
            catch (InvalidOperationException) { throw new PtlsException("a bad PTLS key"); }
            return shared;
        }

        /// <summary>
        /// Layout: type byte, 16-bit big-endian field count, then for each field a 16-bit key
        /// length, the key bytes, a 16-bit value length and the value bytes, all Latin-1. For
        /// example, the single field a: b encodes as 01 00 01 00 01 61 00 01 62, nine bytes.
        /// </summary>
        public static byte[] EncodeHead(IList<KeyValuePair<string, string>> fields)
        {
            var output = new MemoryStream();
            void U16(int n) { output.WriteByte((byte)(n >> 8)); output.WriteByte((byte)n); }
            output.WriteByte(Head); U16(fields.Count);
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            foreach (var field in fields)
            {
                var k = latin1.GetBytes(field.Key);
                var v = latin1.GetBytes(field.Value);
                if (k.Length > 65535 || v.Length > 65535) throw new PtlsException("PTLS field too long");
                U16(k.Length); output.Write(k, 0, k.Length); U16(v.Length); output.Write(v, 0, v.Length);
            }
            // The size limit is checked only after the whole head has been written, so an
            // oversized set of headers fails as a whole rather than being cut.
            if (output.Length > MaxFrame) throw new PtlsException("PTLS headers too large");
            return output.ToArray();
        }

        /// <summary>
        /// Inverse of EncodeHead. Every length is checked against the frame before it is read, and
        /// the frame must end exactly after the last value.
        /// </summary>
        public static List<KeyValuePair<string, string>> DecodeHead(byte[] frame)
        {
            if (frame.Length < 3 || frame[0] != Head) throw new PtlsException("expected a PTLS HEAD");
            var count = (frame[1] << 8) | frame[2];
            var p = 3;
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            // Reads one length-prefixed Latin-1 string at p and moves p past it; each key and
            // value consumes one call.
            string Take()
            {
                if (frame.Length < p + 2) throw new PtlsException("PTLS HEAD cut short");
                var n = (frame[p] << 8) | frame[p + 1];
                if (frame.Length < p + 2 + n) throw new PtlsException("PTLS HEAD cut short");
                var s = latin1.GetString(frame, p + 2, n);
                p += 2 + n;
                return s;
            }
            var output = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < count; i++)
            {
                // The key is taken into a local first so it is read before its value, since each
                // Take moves p.
                var key = Take();
                output.Add(new KeyValuePair<string, string>(key, Take()));
            }
            if (p != frame.Length) throw new PtlsException("PTLS HEAD has trailing bytes");
            return output;
        }

        /// <summary>One inner frame's wire form: type, four-byte stream id, payload.</summary>
        public static byte[] Frame2(byte type, int id, byte[] payload = null)
        {
            // Header is the type byte and the stream id as four big-endian bytes; for example, id
            // 258 gives 00 00 01 02. A null payload gives a bare 5-byte frame.
            var frame = new byte[5 + (payload?.Length ?? 0)];
            frame[0] = type;
            frame[1] = (byte)(id >> 24); frame[2] = (byte)(id >> 16); frame[3] = (byte)(id >> 8); frame[4] = (byte)id;
            if (payload != null) Array.Copy(payload, 0, frame, 5, payload.Length);
            return frame;
        }

        /// <summary>A HEAD for stream <paramref name="id"/>.</summary>
        public static byte[] Head2(int id, IList<KeyValuePair<string, string>> fields)
        {
            // The resulting frame is type, id, count, then fields, four bytes longer than the
            // EncodeHead output that passed the MaxFrame check.
            return Frame2(Head, id, EncodeHead(fields).Skip(1).ToArray()); // drop the type byte; we re-add it
        }
        /// <summary>A four-byte big-endian unsigned integer.</summary>
        public static byte[] U32(int n) { return new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }; }

        /// <summary>Whether a request may travel as early data: a GET or HEAD with no body, no
        /// cookie and no authorization.</summary>
        public static bool EarlySafe(string method, IList<KeyValuePair<string, string>> headers, bool hasBody)
        {
            // Header names are compared in lower case, which matches Parse, since it lowercases
            // every name it keeps.
            return (method == "GET" || method == "HEAD") && !hasBody
                && !headers.Any(h => h.Key == "cookie" || h.Key == "authorization");
        }
        /// <summary>A request worth opening a session of its own — one that will move a lot of
        /// bytes.</summary>
        public static bool MovesALot(IList<KeyValuePair<string, string>> headers, long length, bool chunked)
        {
            // A chunked body has unknown length and counts as large. OwnSession (32768) bytes or
            // more also qualifies, as do range and media fetches.
            return chunked || length >= OwnSession
                || headers.Any(h => h.Key == "range" || (h.Key == "sec-fetch-dest" && (h.Value == "video" || h.Value == "audio")));
        }

        /// <summary>Headers that are never passed on to the gateway.</summary>
        public static readonly HashSet<string> Hop = new HashSet<string>
        {
            "connection", "keep-alive", "proxy-connection", "proxy-authenticate", "proxy-authorization",
            "te", "trailer", "transfer-encoding", "upgrade", "host", "expect",
        };

        /// <summary>
        /// One parsed HTTP/1.1 request head; Length stays -1 when no content-length header was
        /// seen, and Upgrade is set only when the connection header also asked for it.
        /// </summary>
        private sealed class Request
        {
            public string Method, Target, Upgrade;
            public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
            public bool Close, Chunked, ExpectContinue;
            public long Length = -1;
        }
        /// <summary>
        /// Returns null when the start line does not split on single spaces into exactly three
        /// parts, and the caller answers 400. Header names are lowercased and values trimmed, lines
        /// without a colon or starting with one are skipped, and a later content-length overwrites
        /// an earlier one.
        /// </summary>
        private static Request Parse(string head, bool secure)
        {
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var parts = lines[0].Split(' ');
            if (parts.Length != 3) return null;
            // Unsecured requests are always closed after one answer; secure ones stay open unless
            // the connection header says close.
            var r = new Request { Method = parts[0], Target = parts[1], Close = !secure };
            if (!secure)
            {
                // Absolute-form targets keep only the path: everything after the first slash
                // following '://' is kept, and a target with no slash there becomes '/'.
                var rest = r.Target.Contains("://") ? r.Target.Substring(r.Target.IndexOf("://", StringComparison.Ordinal) + 3) : r.Target;
                var slash = rest.IndexOf('/');
                r.Target = slash < 0 ? "/" : rest.Substring(slash);
            }
            string upgrade = null;
            var wantsUpgrade = false;
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var name = line.Substring(0, colon).Trim().ToLowerInvariant();
                var value = line.Substring(colon + 1).Trim();
                if (name == "connection")
                {
                    if (value.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0) r.Close = true;
                    if (value.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0) wantsUpgrade = true;
                }
                if (name == "content-length" && long.TryParse(value, out var n)) r.Length = n;
                if (name == "transfer-encoding" && value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) r.Chunked = true;
                if (name == "upgrade") upgrade = value;
                if (name == "expect" && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) r.ExpectContinue = true;
                // Connection, transfer-encoding, upgrade and expect are read above for their
                // effects, but they are not forwarded as ordinary headers.
                if (!Hop.Contains(name) && !name.StartsWith("proxy-", StringComparison.Ordinal))
                    r.Headers.Add(new KeyValuePair<string, string>(name, value));
            }
            r.Upgrade = wantsUpgrade ? upgrade : null;
            return r;
        }

        /// <summary>The listening side: serve every request on one engine connection through the
        /// session pool, until a side closes or a 101 turns the two into one byte-shuttle.</summary>
        public static void Bridge(Stream engine, string name, PtlsGateways gateways, bool secure = true, byte[] first = null)
        {
            // Bytes already read from the engine before this call are passed as first so the
            // reader serves them before reading the stream.
            var reader = new EngineReader(engine, first);
            if (!secure) { BridgePlain(engine, reader, name, gateways); return; }
            try
            {
                // Keep-alive loop: one request per pass, ending when the engine closes between
                // requests, a head is malformed, a request asks to close, or the connection
                // switches protocols.
                while (true)
                {
                    var head = reader.Head();
                    // A null head means the engine closed or sent more than 64 KiB without
                    // finishing a head, and both cases end the connection quietly.
                    if (head == null) return;
                    var r = Parse(head, true);
                    if (r == null) { Status(engine, 400); return; }
                    // The interim 100 must reach the engine before Exchange2 starts reading the
                    // body, or a client waiting for it would never send one.
                    if (r.ExpectContinue) Write(engine, "HTTP/1.1 100 Continue\r\n\r\n");
                    Exchange ex;
                    // The body local function, declared below in the loop, reads from the shared
                    // reader, so the body must be read before the next head.
                    try { ex = Exchange2(gateways, r, name, body); }
                    catch (Exception e) when (e is IOException || e is SocketException) { Status(engine, 502); return; }
                    // Both conditions are needed: a 101 the engine did not ask for is passed
                    // through Respond2 like any other answer.
                    if (ex.Status == 101 && r.Upgrade != null)
                    {
                        // The engine hears of the switch first, with the gateway's own fields.
                        Write(engine, $"HTTP/1.1 101 Switching Protocols\r\nconnection: upgrade\r\nupgrade: {r.Upgrade}\r\n"
                            + string.Concat(ex.Fields.Where(f => !Hop.Contains(f.Key) && !f.Key.StartsWith(":", StringComparison.Ordinal))
                                .Select(f => f.Key + ": " + f.Value + "\r\n")) + "\r\n");
                        // Switch owns the stream and the engine from here and disposes the engine,
                        // so Bridge must not continue the loop.
                        Switch(engine, reader, ex); return;
                    }
                    Respond2(engine, r.Method, ex, r.Close);
                    if (r.Close) return;

                    // One pass of the body.
                    void body(Action<byte[]> sink)
                    {
                        // With neither chunking nor a positive length the request has no body and
                        // nothing is read. Because the reader is consumed, this can supply the
                        // body bytes only once.
                        if (r.Chunked) reader.Chunked(sink);
                        else if (r.Length > 0) reader.Exactly(r.Length, sink);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                // The client went away.
            }
        }

        /// <summary>The answer's status and fields, with the session and stream it came on.</summary>
        private sealed class Exchange
        {
            /// <summary>
            /// Status comes from the leading ':status' field; Fields holds the remaining answer
            /// fields in gateway order.
            /// </summary>
            public int Status;
            public List<KeyValuePair<string, string>> Fields;
            public PtlsSession2 Session;
            public PtlsStream Stream;
        }
        /// <summary>Open a stream and run one request on it: HEAD, the body if the caller has one
        /// to give, END, and the answer's own head. A reset that says "not early" sends the
        /// request again on a fresh stream.</summary>
        private static Exchange Exchange2(PtlsGateways gateways, Request r, string name, Action<Action<byte[]>> body)
        {
            // Pseudo-fields go first, then the forwarded headers, with ':upgrade' last when the
            // request asks to switch protocols.
            var hasBody = r.Length > 0 || r.Chunked;
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(":method", r.Method),
                new KeyValuePair<string, string>(":name", name),
                new KeyValuePair<string, string>(":path", r.Target),
            };
            fields.AddRange(r.Headers);
            if (r.Upgrade != null) fields.Add(new KeyValuePair<string, string>(":upgrade", r.Upgrade));

            // Only body-less GET and HEAD without cookie, authorization or upgrade are offered as
            // early data, and a retry after a "not early" reset sends it without the early form.
            EarlyRequest early = r.Upgrade != null || !EarlySafe(r.Method, r.Headers, hasBody)
                ? null
                : new EarlyRequest { Method = r.Method, Name = name, Path = r.Target, Headers = r.Headers };
            // A request for bytes gets a session of its own.
            var promisesBytes = r.Upgrade == null && MovesALot(r.Headers, r.Length, r.Chunked);
            // At most three attempts are made; the loop is left only by returning an answer or by
            // rethrowing.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // The HEAD is built from the id the session hands out, because the id is part of
                // the frame.
                var (session, st, fresh) = gateways.Stream(early, id => Head2(id, fields), promisesBytes);
                try
                {
                    // Body and END go out here only for a stream that is not fresh and has no
                    // upgrade. An upgraded stream stays open so Switch can carry the new
                    // protocol's bytes on it.
                    if (!fresh && r.Upgrade == null)
                    {
                        var stopped = false;
                        body(chunk =>
                        {
                            // After the gateway resets the stream on a live session, later chunks
                            // are still drawn from the engine but dropped. That keeps the engine's
                            // body read to its end so the next request head is found where
                            // expected.
                            if (stopped) return;
                            try { st.SendData(chunk, 0, chunk.Length); }
                            catch (PtlsException) when (st.ResetReason != null && !session.Dead) { stopped = true; }
                        });
                        if (!stopped) st.SendEnd();
                    }
                    // Waits up to 90000 ms for the gateway's first event on this stream.
                    var ev = st.Next(90000);
                    if (ev.Kind == PtlsStream.Kind.Reset && ev.Reason == "not early")
                    {
                        session.Finished(st); early = null; continue;
                    }
                    if (ev.Kind != PtlsStream.Kind.Head)
                        throw new PtlsException("the gateway answered " + ev);
                    // The status must be the first field and numeric; the remaining fields become
                    // the answer's headers.
                    if (ev.Fields.Count == 0 || ev.Fields[0].Key != ":status" || !int.TryParse(ev.Fields[0].Value, out var status))
                        throw new PtlsException("no PTLS status");
                    return new Exchange { Status = status, Fields = ev.Fields.Skip(1).ToList(), Session = session, Stream = st };
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    // Cancel what's left, let the stream go, and — if the session died on the
                    // first try — go again on a fresh one.
                    if (!session.Dead && st.ResetReason == null) st.Abandon("cancelled");
                    session.Finished(st);
                    // Only a first attempt that failed because the session died, with a body-less
                    // GET or HEAD and no upgrade, is sent again; every other failure propagates to
                    // Bridge.
                    if (e is ObjectDisposedException || attempt != 0 || !session.Dead)
                        throw;
                    if ((r.Method != "GET" && r.Method != "HEAD") || hasBody || r.Upgrade != null)
                        throw; // not something to say twice
                    continue;
                }
            }
            throw new PtlsException("the gateway kept refusing the request");
        }

        /// <summary>Send the answer and move every byte of its body, then let the stream go.</summary>
        private static void Respond2(Stream engine, string method, Exchange ex, bool close)
        {
            var st = ex.Stream;
            try
            {
                // 1xx, 204 and 304 answers and every answer to HEAD carry no body, whatever the
                // gateway sends.
                var hasBody = method != "HEAD" && ex.Status >= 200 && ex.Status != 204 && ex.Status != 304;
                var head = new StringBuilder($"HTTP/1.1 {ex.Status} {Reason(ex.Status)}\r\n");
                string contentLength = null;
                foreach (var field in ex.Fields)
                {
                    if (Hop.Contains(field.Key) || field.Key.StartsWith(":", StringComparison.Ordinal)) continue;
                    if (field.Key == "content-length") contentLength = field.Value;
                    head.Append(field.Key).Append(": ").Append(field.Value).Append("\r\n");
                }
                // For example, a 200 with no content-length is sent chunked, while a 304 is
                // neither chunked nor given a body.
                var chunked = hasBody && contentLength == null;
                if (chunked) head.Append("transfer-encoding: chunked\r\n");
                if (close) head.Append("connection: close\r\n");
                Write(engine, head.Append("\r\n").ToString());
                while (true)
                {
                    // Events are read until END. A RESET becomes an exception, so the engine sees
                    // a cut-off response rather than a completed one.
                    var ev = st.Next(-1);
                    if (ev.Kind == PtlsStream.Kind.End) break;
                    if (ev.Kind == PtlsStream.Kind.Reset) throw new PtlsException("the gateway stopped the response: " + ev.Reason);
                    if (ev.Kind == PtlsStream.Kind.Data)
                    {
                        if (hasBody && ev.Bytes.Length > 0)
                        {
                            // Each DATA event becomes one chunk with a hex size line; 300 bytes go
                            // out as 12c, CRLF, the bytes, CRLF.
                            if (chunked) { var sz = Encoding.ASCII.GetBytes(ev.Bytes.Length.ToString("x") + "\r\n"); engine.Write(sz, 0, sz.Length); }
                            engine.Write(ev.Bytes, 0, ev.Bytes.Length);
                            if (chunked) engine.Write(new byte[] { 13, 10 }, 0, 2);
                            engine.Flush();
                        }
                        // Every received byte is reported back to the stream, including bytes
                        // dropped for a bodiless answer.
                        st.Consumed(ev.Bytes.Length);
                    }
                }
                if (chunked) engine.Write(Encoding.ASCII.GetBytes("0\r\n\r\n"), 0, 5);
                engine.Flush();
            }
            finally
            {
                // On every exit, normal or not, a stream that did not end is cancelled and then
                // handed back to its session.
                if (!st.Ended) st.Abandon("cancelled");
                ex.Session.Finished(st);
            }
        }

        /// <summary>A 101: whatever the engine has sent after its head belongs to this side until
        /// whichever end quits — the engine's local bytes up the stream, the stream's down.</summary>
        private static void Switch(Stream engine, EngineReader reader, Exchange ex)
        {
            var st = ex.Stream;
            // The upward copy runs on its own background thread so each direction can block on its
            // own reads; it ends with END at engine EOF and cancels the stream on an I/O error.
            var up = new Thread(() =>
            {
                try
                {
                    var buf = new byte[65536];
                    while (true)
                    {
                        // ReadRaw first hands over bytes the reader already buffered past the
                        // request head, so nothing the engine sent early is lost.
                        var n = reader.ReadRaw(buf);
                        if (n <= 0) break;
                        st.SendData(buf, 0, n);
                    }
                    st.SendEnd();
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { st.Abandon("cancelled"); }
            }) { IsBackground = true, Name = "ptls-switch" };
            up.Start();
            try
            {
                while (true)
                {
                    var ev = st.Next(-1);
                    // Any event other than DATA ends the downward copy, END and RESET alike.
                    if (ev.Kind != PtlsStream.Kind.Data) break;
                    engine.Write(ev.Bytes, 0, ev.Bytes.Length);
                    engine.Flush();
                    st.Consumed(ev.Bytes.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            finally
            {
                if (!st.Ended) st.Abandon("cancelled");
                ex.Session.Finished(st);
                // Disposing the engine ends this connection for the caller too, because Bridge
                // returns right after Switch.
                try { engine.Dispose(); } catch (Exception) { }
            }
        }

        /// <summary>A buffered read side over the engine: what it already holds (or was handed
        /// at the start) is served first, then the stream itself.</summary>
        private sealed class EngineReader
        {
            private readonly Stream stream;
            /// <summary>
            /// Blank marks the end of a head and Crlf the end of a chunk line.
            /// </summary>
            private static readonly byte[] Blank = { 13, 10, 13, 10 }, Crlf = { 13, 10 };
            private byte[] buf;
            /// <summary>
            /// Unread bytes are buf[start..end); everything before start is already consumed.
            /// </summary>
            private int start, end;
            public EngineReader(Stream stream, byte[] first)
            {
                this.stream = stream;
                // The buffer starts at 64 KiB or at the size of first, whichever is larger, so the
                // handed-over bytes always fit.
                buf = new byte[Math.Max(65536, first?.Length ?? 0)];
                if (first != null) { Array.Copy(first, buf, first.Length); end = first.Length; }
            }
            /// <summary>
            /// Compacts the unread bytes to the front, doubles the buffer only when it is full even
            /// after compaction, then does one read. Returns false at end of stream.
            /// </summary>
            private bool More()
            {
                if (start > 0) { Array.Copy(buf, start, buf, 0, end - start); end -= start; start = 0; }
                if (end == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                var n = stream.Read(buf, end, buf.Length - end);
                if (n <= 0) return false;
                end += n; return true;
            }
            /// <summary>
            /// Plain byte-by-byte search from start, returning an absolute index into buf or -1.
            /// </summary>
            private int IndexOf(byte[] pattern)
            {
                for (var i = start; i + pattern.Length <= end; i++)
                {
                    var j = 0;
                    while (j < pattern.Length && buf[i + j] == pattern[j]) j++;
                    if (j == pattern.Length) return i;
                }
                return -1;
            }
            public int ReadRaw(byte[] into)
            {
                if (start < end) { var n = Math.Min(into.Length, end - start); Array.Copy(buf, start, into, 0, n); start += n; return n; }
                return stream.Read(into, 0, into.Length);
            }
            /// <summary>
            /// Returns the head text without the blank line and leaves start just past it, so the
            /// body begins at start. It gives up with null once more than 65536 unread bytes hold
            /// no blank line.
            /// </summary>
            public string Head()
            {
                int at;
                while ((at = IndexOf(Blank)) < 0)
                {
                    if (end - start > 65536 || !More()) return null;
                }
                var text = Encoding.GetEncoding("ISO-8859-1").GetString(buf, start, at - start);
                start = at + 4;
                return text;
            }
            public void Exactly(long n, Action<byte[]> sink)
            {
                while (n > 0)
                {
                    if (start == end && !More()) throw new PtlsException("the engine stopped sending");
                    // Each piece is limited by what is left, what is buffered and Chunk. With
                    // 150000 bytes all buffered, the sink gets 60000, 60000 and 30000.
                    var take = (int)Math.Min(Math.Min(n, end - start), Chunk);
                    var piece = new byte[take];
                    Array.Copy(buf, start, piece, 0, take);
                    start += take; n -= take;
                    sink(piece);
                }
            }
            /// <summary>
            /// Reads one CRLF-terminated ASCII line without its CRLF, rejecting a line that runs
            /// past 4096 bytes.
            /// </summary>
            private string Line()
            {
                int at;
                while ((at = IndexOf(Crlf)) < 0)
                {
                    if (end - start > 4096 || !More()) throw new PtlsException("bad chunk");
                }
                var text = Encoding.ASCII.GetString(buf, start, at - start);
                start = at + 2;
                return text;
            }
            public void Chunked(Action<byte[]> sink)
            {
                while (true)
                {
                    // Chunk extensions after ';' are ignored and the size is hex, so a line such
                    // as 1a;x=y announces 26 bytes. An empty size is treated as the last chunk.
                    var size = Line().Split(';')[0].Trim();
                    var n = Convert.ToInt64(size.Length > 0 ? size : "0", 16);
                    // After the zero chunk, trailer lines are read and discarded up to the empty
                    // line, so the reader stops exactly at the next request.
                    if (n == 0) { while (Line().Length > 0) { } return; }
                    Exactly(n, sink);
                    // Consumes the CRLF that follows each chunk's data.
                    Line();
                }
            }
        }

        /// <summary>
        /// Latin-1 maps each char below 256 to one byte, matching how heads are read; each write is
        /// flushed.
        /// </summary>
        private static void Write(Stream s, string text)
        {
            var bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }
        private static void Status(Stream engine, int code)
        {
            // Errors are swallowed because this is the last word on a connection that may already
            // be gone.
            try { Write(engine, $"HTTP/1.1 {code} {Reason(code)}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); }
            catch (Exception) { }
        }

        /// <summary>
        /// The plain-session twin of Respond2: the same head rules, with the body pushed through
        /// session.Body instead of pulled as stream events.
        /// </summary>
        private static void Respond(Stream engine, string method, PtlsSession.Response r, PtlsSession session, bool close)
        {
            var hasBody = method != "HEAD" && r.Status >= 200 && r.Status != 204 && r.Status != 304;
            var head = new StringBuilder($"HTTP/1.1 {r.Status} {Reason(r.Status)}\r\n");
            string contentLength = null;
            foreach (var field in r.Fields)
            {
                if (Hop.Contains(field.Key) || field.Key.StartsWith(":", StringComparison.Ordinal)) continue;
                if (field.Key == "content-length") contentLength = field.Value;
                head.Append(field.Key).Append(": ").Append(field.Value).Append("\r\n");
            }
            var chunked = hasBody && contentLength == null;
            if (chunked) head.Append("transfer-encoding: chunked\r\n");
            if (close) head.Append("connection: close\r\n");
            var headBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(head.Append("\r\n").ToString());
            engine.Write(headBytes, 0, headBytes.Length);
            session.Body(data =>
            {
                if (!hasBody || data.Length == 0) return;
                if (chunked)
                {
                    var size = Encoding.ASCII.GetBytes(data.Length.ToString("x") + "\r\n");
                    engine.Write(size, 0, size.Length);
                }
                engine.Write(data, 0, data.Length);
                if (chunked) engine.Write(new byte[] { 13, 10 }, 0, 2);
                engine.Flush();
            });
            if (chunked) engine.Write(Encoding.ASCII.GetBytes("0\r\n\r\n"), 0, 5);
            engine.Flush();
        }

        private static string Reason(int code)
        {
            switch (code)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 206: return "Partial Content";
                case 301: return "Moved Permanently";
                case 302: return "Found";
                case 303: return "See Other";
                case 304: return "Not Modified";
                case 307: return "Temporary Redirect";
                case 308: return "Permanent Redirect";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 426: return "Upgrade Required";
                case 500: return "Internal Server Error";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                // Any code not listed gets the generic phrase; clients go by the number.
                default: return "Status";
            }
        }

        // The unsecured path: one request on a plain session, then the connection closes.
        private static void BridgePlain(Stream engine, EngineReader reader, string name, PtlsGateways gateways)
        {
            PtlsSession session = null;
            try
            {
                var head = reader.Head();
                if (head == null) return;
                var r = Parse(head, false);
                if (r == null) { Status(engine, 400); return; }
                PtlsSession.Response resp;
                try
                {
                    // Gateway connect and request failures with I/O or socket errors become a 502.
                    // The session is disposed in finally, whether or not the answer was written.
                    session = gateways.Plain();
                    resp = session.Request(r.Method, name, r.Target, r.Headers, sink =>
                    {
                        if (r.Chunked) reader.Chunked(sink);
                        else if (r.Length > 0) reader.Exactly(r.Length, sink);
                    });
                }
                catch (Exception e) when (e is IOException || e is SocketException) { Status(engine, 502); return; }
                // Always passes close, because this path serves one request per connection.
                Respond(engine, r.Method, resp, session, true);
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            finally { session?.Dispose(); }
        }
    }
}
