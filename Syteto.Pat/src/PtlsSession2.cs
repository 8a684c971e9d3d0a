using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Syteto.Pat
{
    // one request, as the server tells this end it: the head first, then what comes of it as
    // it comes — data blocks, and an end frame of its own, or a reset instead
    public sealed class PtlsStream
    {
        /// <summary>
        /// These kinds match frame kinds 1 to 4 as ReadLoop sorts them.
        /// </summary>
        public enum Kind { Head, Data, End, Reset }
        public sealed class Event
        {
            public Kind Kind;
            public List<KeyValuePair<string, string>> Fields;
            public byte[] Bytes;
            public string Reason;
            public override string ToString() { return Kind == Kind.Reset ? "RESET " + Reason : Kind.ToString(); }
        }

        private readonly PtlsSession2 session;
        public readonly int Id;
        private readonly object gate = new object();
        private readonly Queue<Event> events = new Queue<Event>();
        /// <summary>
        /// Send credit starts at UpWindow bytes. Grant adds to it when Window frames arrive.
        /// </summary>
        private int credit = Ptls.UpWindow; // what we may send, until the gateway says otherwise
        private int taken;                  // received and not yet given back to them
        private volatile string resetReason;
        private volatile bool ended;
        public string ResetReason { get { return resetReason; } }
        public bool Ended { get { return ended; } }

        internal PtlsStream(PtlsSession2 session, int id) { this.session = session; Id = id; }

        internal void Push(Event e)
        {
            lock (gate)
            {
                // Only the first reset's reason is kept. Later resets are still queued as events.
                if (e.Kind == Kind.Reset && resetReason == null) resetReason = e.Reason;
                events.Enqueue(e);
                // PulseAll wakes both Next callers and SendData callers, since both wait on gate.
                Monitor.PulseAll(gate);
            }
        }

        internal void Grant(int n) { lock (gate) { credit += n; Monitor.PulseAll(gate); } }

        // the next thing the gateway has to say; waits until it comes
        public Event Next(int timeoutMs = -1)
        {
            lock (gate)
            {
                // A timeout of -1 waits forever. Zero or any other negative value makes the
                // deadline now, so an empty queue throws at once.
                var until = DateTime.UtcNow.AddMilliseconds(Math.Max(timeoutMs, 0));
                while (events.Count == 0)
                {
                    if (timeoutMs == -1) Monitor.Wait(gate);
                    else
                    {
                        // A wait can end on any pulse, so the time left is recomputed from the
                        // fixed deadline each time.
                        var left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) throw new PtlsException("the gateway didn't answer in time");
                        Monitor.Wait(gate, left);
                    }
                }
                var e = events.Dequeue();
                // Ended turns true when the End event is taken out, not when it arrives.
                if (e.Kind == Kind.End) ended = true;
                return e;
            }
        }

        // data given up by the consumer, so more may come
        public void Consumed(int n)
        {
            // Once GiveBack (131072) bytes have been taken, the whole count is given back in one
            // Window frame and the count restarts. For example, 100000 then 40000 gives one grant
            // of 140000.
            taken += n;
            if (taken >= Ptls.GiveBack) { session.Write(Ptls.Frame2(Ptls.Window, Id, Ptls.U32(taken))); taken = 0; }
        }

        public void SendData(byte[] data, int offset, int count)
        {
            int at = offset, end = offset + count;
            while (at < end)
            {
                int noff, nlen;
                lock (gate)
                {
                    // wait for its turn on the window, for at most 90 seconds
                    var until = DateTime.UtcNow.AddSeconds(90);
                    // The 90-second deadline is set again for each chunk. A reset or a dead
                    // session stops the wait as well as new credit.
                    while (credit <= 0 && resetReason == null && !session.Dead)
                    {
                        var left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) throw new PtlsException("the gateway made no room");
                        Monitor.Wait(gate, left);
                    }
                    if (resetReason != null || session.Dead) throw new PtlsException("the gateway stopped the request");
                    // A data frame holds at most UpChunk (16384) bytes and never more than the
                    // credit left. With credit 10000 and 50000 to send, 10000 go, then this waits.
                    nlen = Math.Min(Math.Min(end - at, credit), Ptls.UpChunk);
                    credit -= nlen;
                    noff = at;
                }
                // The credit is already taken, so the copy and the write happen outside gate and
                // do not hold up Push or Grant.
                var chunk = new byte[nlen];
                Array.Copy(data, noff, chunk, 0, nlen);
                session.Write(Ptls.Frame2(Ptls.Data, Id, chunk));
                at += nlen;
            }
        }

        public void SendEnd() { session.Write(Ptls.Frame2(Ptls.End, Id)); }
        public void Abandon(string why = "cancelled")
        {
            // A Reset with a UTF-8 reason tells the gateway to drop this stream.
            try { session.Write(Ptls.Frame2(Ptls.Reset, Id, Encoding.UTF8.GetBytes(why))); } catch (IOException) { }
        }
    }

    // one connection to a gateway, speaking PTLS/2: its own prologue, its own keys, and streams
    public sealed class PtlsSession2 : IDisposable
    {
        private static readonly byte[] Empty = new byte[0];
        private readonly TcpClient client;
        private readonly Stream input, output;
        private readonly Ptls.CipherState send, receive;
        private readonly object writeLock = new object();
        private readonly object openLock = new object();     // one request's opening head, on the wire first
        private readonly Dictionary<int, PtlsStream> streams = new Dictionary<int, PtlsStream>();
        /// <summary>
        /// Stream ids here are odd: 1, 3, 5 and so on. The first stream of a session is 1, the id
        /// the early request names.
        /// </summary>
        private int nextId = 1;
        private volatile bool dead, draining;
        public bool Dead { get { return dead; } }
        public bool Draining { get { return draining; } }
        // when a frame came in; when one went out — held apart
        private long lastIn = DateTime.UtcNow.Ticks, lastOut = DateTime.UtcNow.Ticks;
        /// <summary>
        /// The times are kept as ticks in longs and read with Interlocked, so a 64-bit value is
        /// never half-read.
        /// </summary>
        public DateTime LastIn { get { return new DateTime(Interlocked.Read(ref lastIn), DateTimeKind.Utc); } }
        public DateTime LastOut { get { return new DateTime(Interlocked.Read(ref lastOut), DateTimeKind.Utc); } }
        private long used = DateTime.UtcNow.Ticks;
        public DateTime Used { get { return new DateTime(Interlocked.Read(ref used), DateTimeKind.Utc); } }
        /// <summary>
        /// A session stays busy until every opened stream has been passed to Finished.
        /// </summary>
        public bool Busy { get { lock (streams) return streams.Count > 0; } }

        private PtlsSession2(TcpClient client, Ptls.CipherState send, Ptls.CipherState receive)
        {
            this.client = client;
            var s = client.GetStream();
            input = new BufferedStream(s, 65536);
            output = new BufferedStream(s, 65536);
            this.send = send; this.receive = receive;
        }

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

        /// <summary>
        /// Only the low 16 bits are kept, big-endian.
        /// </summary>
        private static byte[] U16(int n) { return new[] { (byte)(n >> 8), (byte)n }; }

        // begin a handshake whose first message may carry the request, on stream 1
        public static (PtlsSession2 session, PtlsStream stream) Handshake(TcpClient client, byte[] gatewayKey, EarlyRequest early)
        {
            var keyId = Ptls.KeyId(gatewayKey);
            byte[] payload = Empty;
            if (early != null)
            {
                var fields = new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>(":method", early.Method),
                    new KeyValuePair<string, string>(":name", early.Name),
                    new KeyValuePair<string, string>(":path", early.Path) };
                fields.AddRange(early.Headers);
                var head = Ptls.Head2(1, fields);
                var end = Ptls.Frame2(Ptls.End, 1);
                // The early payload is two length-prefixed frames for stream 1: the head, then an
                // end frame, so this request carries no body.
                payload = U16(head.Length).Concat(head).Concat(U16(end.Length)).Concat(end).ToArray();
            }
            var (msg1, resume) = Ptls.NkInitiate(Encoding.ASCII.GetBytes("PTLS/2").Concat(keyId).ToArray(),
                gatewayKey, payload);
            var stream = client.GetStream();
            var hello = Encoding.ASCII.GetBytes("PTLS").Concat(new byte[] { 2 })
                .Concat(keyId).Concat(U16(msg1.Length)).Concat(msg1).ToArray();
            stream.Write(hello, 0, hello.Length);

            var lenb = new byte[2];
            ReadExactly(stream, lenb);
            var msg2 = new byte[(lenb[0] << 8) | lenb[1]];
            ReadExactly(stream, msg2);
            var hs = resume(msg2);
            var session = new PtlsSession2(client, hs.Send, hs.Receive);
            // Opening here, before the read loop starts, gives id 1, so the answer to the early
            // request finds its stream and is not dropped.
            var first = early != null ? session.Open() : null;
            // Zero is no timeout: the read loop waits for frames indefinitely. KeepAlive finds
            // dead links instead.
            client.ReceiveTimeout = 0;
            new Thread(session.ReadLoop) { IsBackground = true, Name = "ptls-session" }.Start();
            return (session, first);
        }

        public PtlsStream Open()
        {
            lock (streams)
            {
                // Returns null rather than throwing when the session is closed, draining or
                // already has MaxStreams streams. Callers then turn to a new connection.
                if (dead || draining || streams.Count >= Ptls.MaxStreams) return null;
                var s = new PtlsStream(this, nextId);
                streams[nextId] = s;
                nextId += 2;
                return s;
            }
        }

        // open, and have that stream's opening head on the wire before another stream can get its
        // own in front of it
        public PtlsStream Open(Func<int, byte[]> head)
        {
            lock (openLock)
            {
                var s = Open();
                if (s == null) return null;
                // If the head can't be written, the stream is removed so it does not keep the
                // session busy.
                try { Write(head(s.Id)); }
                catch (Exception) { Finished(s); throw; }
                return s;
            }
        }

        public void Finished(PtlsStream st)
        {
            lock (streams) { streams.Remove(st.Id); }
            Interlocked.Exchange(ref used, DateTime.UtcNow.Ticks);
        }

        public void Write(byte[] frame)
        {
            // writeLock keeps frames from different threads whole on the wire. Each frame is
            // flushed on its own.
            lock (writeLock)
            {
                if (dead) throw new PtlsException("the session closed");
                var body = send.Seal(Empty, frame);
                try
                {
                    output.WriteByte((byte)(body.Length >> 8));
                    output.WriteByte((byte)body.Length);
                    output.Write(body, 0, body.Length);
                    output.Flush();
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    // The session is torn down on a pool thread. The caller gets a PtlsException
                    // instead of the socket error.
                    ThreadPool.QueueUserWorkItem(_ => Dispose());
                    throw new PtlsException("the connection to the gateway broke");
                }
                Interlocked.Exchange(ref lastOut, DateTime.UtcNow.Ticks);
            }
        }

        private void ReadLoop()
        {
            try
            {
                var lenb = new byte[2];
                while (true)
                {
                    ReadExactly(input, lenb);
                    var body = new byte[(lenb[0] << 8) | lenb[1]];
                    ReadExactly(input, body);
                    var frame = receive.Open(Empty, body);
                    Interlocked.Exchange(ref lastIn, DateTime.UtcNow.Ticks);
                    // A frame is a kind byte, a four-byte big-endian stream id, then its payload.
                    // A shorter frame ends the session.
                    if (frame.Length < 5) throw new PtlsException("a PTLS frame cut short");
                    var kind = frame[0];
                    var id = (frame[1] << 24) | (frame[2] << 16) | (frame[3] << 8) | frame[4];
                    var rest = new byte[frame.Length - 5];
                    Array.Copy(frame, 5, rest, 0, rest.Length);
                    // Ping, Pong, Goaway and a reset on id 0 concern the whole connection, not a
                    // stream.
                    if (kind == Ptls.Ping) { Write(Ptls.Frame2(Ptls.Pong, 0, rest)); continue; } // a poll: echoed back
                    if (kind == Ptls.Pong) continue;                                             // its answer
                    if (kind == Ptls.Goaway) { draining = true; continue; }                      // the gateway won't take any more
                    if (kind == Ptls.Reset && id == 0) return;                                   // the connection is to end
                    PtlsStream s;
                    lock (streams) { streams.TryGetValue(id, out s); }
                    // Frames for unknown or finished ids are dropped.
                    if (s == null) continue;
                    switch (kind)
                    {
                        case Ptls.Head: s.Push(new PtlsStream.Event { Kind = PtlsStream.Kind.Head,
                            Fields = Ptls.DecodeHead(new[] { Ptls.Head }.Concat(rest).ToArray()) }); break;
                        case Ptls.Data: s.Push(new PtlsStream.Event { Kind = PtlsStream.Kind.Data, Bytes = rest }); break;
                        case Ptls.End: s.Push(new PtlsStream.Event { Kind = PtlsStream.Kind.End }); break;
                        case Ptls.Reset: s.Push(new PtlsStream.Event { Kind = PtlsStream.Kind.Reset, Reason = Encoding.UTF8.GetString(rest) }); break;
                        // A grant is taken only as exactly four bytes. Any other length is
                        // ignored.
                        case Ptls.Window: if (rest.Length == 4) s.Grant((rest[0] << 24) | (rest[1] << 16) | (rest[2] << 8) | rest[3]); break;
                    }
                }
            }
            catch (Exception) { }
            finally { Dispose(); }
        }

        /// <summary>
        /// Any failure in the loop, or its end, runs Dispose, so every open stream receives a
        /// Reset.
        /// </summary>
        public void Dispose()
        {
            List<PtlsStream> left;
            lock (streams)
            {
                // dead is set under the streams lock, so Open can't add a stream after the
                // snapshot. A second call returns here.
                if (dead) return;
                dead = true;
                left = streams.Values.ToList();
                streams.Clear();
            }
            // The Reset wakes any waiting Next. Its PulseAll also wakes SendData, which then sees
            // Dead and throws.
            foreach (var s in left) s.Push(new PtlsStream.Event { Kind = PtlsStream.Kind.Reset, Reason = "the session closed" });
            try { client.Dispose(); } catch (Exception) { }
        }
    }
}
