using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Syteto.Pat
{
    // one PTLS session: a handshake, the frames, the reading and the holding it
    public sealed class PtlsSession : IDisposable
    {
        /// <summary>
        /// Passed as the first argument to every Seal and Open call on this session.
        /// </summary>
        private static readonly byte[] Empty = new byte[0];
        private readonly TcpClient client;
        private readonly Stream input;
        private readonly Stream output;
        private readonly Ptls.CipherState send;
        private readonly Ptls.CipherState receive;
        /// <summary>
        /// Set only when a read or write fails with an I/O or socket error. It is volatile so a
        /// thread other than the one that failed sees it.
        /// </summary>
        public volatile bool Broken;
        public DateTime Used = DateTime.UtcNow;

        private PtlsSession(TcpClient client, Ptls.CipherState send, Ptls.CipherState receive)
        {
            this.client = client;
            var stream = client.GetStream();
            // Reads and writes get separate buffers over the same network stream. Written frames
            // stay in output until Flush.
            input = new BufferedStream(stream, 65536);
            output = new BufferedStream(stream, 65536);
            this.send = send;
            this.receive = receive;
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so this loops. A return of zero means the
        /// gateway closed, which is raised as a PtlsException.
        /// </summary>
        private static void ReadExactly(Stream s, byte[] b)
        {
            var off = 0;
            while (off < b.Length)
            {
                var n = s.Read(b, off, b.Length - off);
                if (n <= 0) throw new PtlsException("the gateway closed the connection");
                off += n;
            }
        }

        // the PTLS/1 handshake: nk with the gateway's key, the prologue bound, and no payload
        public static PtlsSession Handshake(TcpClient client, byte[] gatewayKey)
        {
            // The key id is used twice: after "PTLS/1" as the prologue bound into the handshake,
            // and in clear in the hello.
            var keyId = Ptls.KeyId(gatewayKey);
            var (msg1, resume) = Ptls.NkInitiate(Encoding.ASCII.GetBytes("PTLS/1").Concat(keyId).ToArray(), gatewayKey);
            var stream = client.GetStream();
            // Hello layout: "PTLS", version byte 1, key id, the two-byte big-endian length of
            // msg1, then msg1. A 300-byte msg1 gives the length bytes 0x01 0x2C.
            var hello = Encoding.ASCII.GetBytes("PTLS").Concat(new byte[] { 1 })
                .Concat(keyId).Concat(new[] { (byte)(msg1.Length >> 8), (byte)msg1.Length }).Concat(msg1).ToArray();
            stream.Write(hello, 0, hello.Length);
            var lenb = new byte[2];
            ReadExactly(stream, lenb);
            // The reply length is a big-endian 16-bit value, so it is at most 65535 bytes.
            var msg2 = new byte[(lenb[0] << 8) | lenb[1]];
            ReadExactly(stream, msg2);
            var hs = resume(msg2);
            return new PtlsSession(client, hs.Send, hs.Receive);
        }

        // the old PTL/1 opener, for the gateway where it still speaks it
        public static PtlsSession Plain(TcpClient client)
        {
            var b = Encoding.ASCII.GetBytes("PTL1");
            client.GetStream().Write(b, 0, b.Length);
            // With null cipher states, WriteFrame and ReadFrame pass frames through unsealed.
            return new PtlsSession(client, null, null);
        }

        public sealed class Response
        {
            public int Status;
            public List<KeyValuePair<string, string>> Fields;
        }

        /// <summary>
        /// On the wire a frame is a two-byte big-endian length of the body, then the body. Nothing
        /// leaves until Flush.
        /// </summary>
        private void WriteFrame(byte[] frame)
        {
            var body = send != null ? send.Seal(Empty, frame) : frame;
            output.WriteByte((byte)(body.Length >> 8));
            output.WriteByte((byte)body.Length);
            output.Write(body, 0, body.Length);
        }

        private byte[] ReadFrame()
        {
            var lenb = new byte[2];
            ReadExactly(input, lenb);
            var b = new byte[(lenb[0] << 8) | lenb[1]];
            ReadExactly(input, b);
            return receive != null ? receive.Open(Empty, b) : b;
        }

        public Response Request(string method, string name, string path, List<KeyValuePair<string, string>> headers,
            Action<Action<byte[]>> body)
        {
            try
            {
                var head = new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>(":method", method),
                    new KeyValuePair<string, string>(":name", name),
                    new KeyValuePair<string, string>(":path", path)
                };
                head.AddRange(headers);
                WriteFrame(Ptls.EncodeHead(head));
                // Chunks are cut at Chunk (60000) bytes so each frame, with its Data kind byte,
                // stays well under the 65535 limit of the length prefix. For example, 150000 bytes
                // go as 60000, 60000 and 30000. An empty chunk sends no frame.
                body(chunk =>
                {
                    for (var off = 0; off < chunk.Length; off += Ptls.Chunk)
                    {
                        var n = Math.Min(Ptls.Chunk, chunk.Length - off);
                        var f = new byte[n + 1];
                        f[0] = Ptls.Data;
                        Array.Copy(chunk, off, f, 1, n);
                        WriteFrame(f);
                    }
                });
                // A lone End kind byte ends the request body. Flushing only here sends head, body
                // and end together.
                WriteFrame(new[] { Ptls.End });
                output.Flush();

                var frame = ReadFrame();
                // A Reset kind is a refusal, followed by a UTF-8 reason. An empty frame goes on to
                // DecodeHead.
                if (frame.Length != 0 && frame[0] == Ptls.Reset)
                    throw new PtlsException("the gateway refused the request: " + Encoding.UTF8.GetString(frame, 1, frame.Length - 1));
                var rhead = Ptls.DecodeHead(frame);
                // The first field must be :status with an integer value. Only the fields after it
                // are returned.
                if (rhead.Count == 0 || rhead[0].Key != ":status" || !int.TryParse(rhead[0].Value, out var status))
                    throw new PtlsException("no PTLS status");
                return new Response { Status = status, Fields = rhead.Skip(1).ToList() };
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException)
            {
                Broken = true;
                throw;
            }
        }

        public void Body(Action<byte[]> sink)
        {
            try
            {
                byte[] frame;
                while (true)
                {
                    frame = ReadFrame();
                    // Data frames reach the sink without their kind byte. The first other frame
                    // stops the loop, and only a single End byte counts as a proper end.
                    if (frame.Length == 0 || frame[0] != Ptls.Data) break;
                    sink(frame.Skip(1).ToArray());
                }
                if (frame.Length == 1 && frame[0] == Ptls.End)
                {
                    Used = DateTime.UtcNow; // a keep-alive answered, not a connection left idle
                    return;
                }
                throw new PtlsException("unexpected PTLS frame in a response");
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException)
            {
                Broken = true; // it came out broken: it is never kept, and never put back in use
                throw;
            }
        }

        public void Dispose()
        {
            // Any error is swallowed, so Dispose can be called more than once.
            try { client.Dispose(); } catch (Exception) { }
        }
    }

    // a request carried inside the handshake's first message
    public sealed class EarlyRequest
    {
        public string Method;
        public string Name;
        public string Path;
        public List<KeyValuePair<string, string>> Headers;
    }
}
