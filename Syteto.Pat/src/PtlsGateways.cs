using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Syteto.Pat
{
    // the connections this process holds to the gateways: an ordinary one and one of its own for
    // big transfers, each a PTLS/2 session, polled while in use and closed once idle
    public sealed class PtlsGateways
    {
        private readonly PatZoneStore zones;
        private readonly Func<IList<IPAddress>, int, TcpClient> connect;
        private readonly object gate = new object();
        private readonly object ownGate = new object();     // its own connection, for the big transfers
        /// <summary>
        /// Volatile because KeepAlive reads both fields without taking their locks.
        /// </summary>
        private volatile PtlsSession2 current, own;
        // sessions that a new one took the place of, closed by KeepAlive once their streams are done
        private readonly List<PtlsSession2> replaced = new List<PtlsSession2>();
        public PtlsSession2 Current { get { return current; } }
        public PtlsSession2 Own { get { return own; } }
        // how long a connection is kept once nothing has gone on it
        public const int IdleSeconds = 300;
        public const int OwnIdleSeconds = 30;
        public int PtlsPort = 443;
        public int PtlPort = 80;

        public PtlsGateways(PatZoneStore zones, Func<IList<IPAddress>, int, TcpClient> connect)
        {
            this.zones = zones;
            this.connect = connect;
            new Thread(KeepAlive) { IsBackground = true, Name = "ptls-keepalive" }.Start();
        }

        // the gateways, IPv4 first
        private IList<IPAddress> Addresses(PatZone z)
        {
            // Entries that don't parse as IP addresses are dropped. The sort is stable, so
            // addresses of one family keep their order.
            return z.Gateways.Select(ip => { IPAddress a; return IPAddress.TryParse(ip, out a) ? a : null; })
                .Where(a => a != null).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToList();
        }

        // a stream on one of this side's connections, with the request's head in its opening frame;
        // the connection, and whether it is a fresh one that carried the request in its handshake.
        // big: the transfer goes on a connection of its own
        public (PtlsSession2 session, PtlsStream stream, bool fresh) Stream(EarlyRequest early, Func<int, byte[]> head, bool big = false)
        {
            // A big transfer tries its own connection first. An I/O or socket error there falls
            // through to the ordinary connection. The early request is not used on this path.
            if (big)
            {
                try
                {
                    lock (ownGate)
                    {
                        var o = own;
                        if (o != null && !o.Dead)
                        {
                            PtlsStream f = null;
                            try { f = o.Open(head); } catch (IOException) { }
                            if (f != null) { return (o, f, false); }
                        }
                        // This connection is made without an early request, so the head goes out
                        // through Open.
                        var n = New().session;
                        if (o != null) lock (replaced) replaced.Add(o);
                        own = n;
                        var s = n.Open(head);
                        if (s != null) { return (n, s, false); }
                    }
                }
                catch (IOException) { } catch (SocketException) { }
            }
            lock (gate)
            {
                var c = current;
                if (c != null && !c.Dead)
                {
                    PtlsStream f = null;
                    try { f = c.Open(head); } catch (IOException) { }
                    if (f != null) { return (c, f, false); }
                }
                // With an early request, stream 1 already carried it in the handshake. fresh is
                // then true, and the head must not be sent again.
                var (n, s) = New(early);
                if (c != null) lock (replaced) replaced.Add(c);
                current = n;
                if (s != null) { return (n, s, true); }
                return (n, n.Open(head) ?? throw new PtlsException("a new session had no room"), false);
            }
        }

        // a fresh connection, with the request in its handshake when there is one
        public (PtlsSession2 session, PtlsStream first) New(EarlyRequest early = null)
        {
            var z = zones.Zone ?? throw new PtlsException("no list of names yet");
            if (z.Ptls.Count == 0) throw new PtlsException("the list of names has no PTLS key");
            var client = connect(Addresses(z), PtlsPort) ?? throw new PtlsException("the gateway didn't answer");
            // These timeouts cover the handshake. Handshake clears the receive timeout afterwards.
            try { client.ReceiveTimeout = 30000; client.SendTimeout = 60000; }
            catch (Exception) { client.Dispose(); throw; }
            // Only the first PTLS key of the zone is used.
            try { return PtlsSession2.Handshake(client, z.Ptls[0], early); }
            catch (Exception) { client.Dispose(); throw; }     // the connection goes too
        }

        // the old plain opener
        public PtlsSession Plain()
        {
            var z = zones.Zone ?? throw new PtlsException("no list of names yet");
            var client = connect(Addresses(z), PtlPort);
            if (client == null) throw new PtlsException("the gateway didn't answer");
            client.ReceiveTimeout = 60000;
            return PtlsSession.Plain(client);
        }

        private void KeepAlive()
        {
            var rnd = new Random();
            while (true)
            {
                Thread.Sleep(10000);
                lock (replaced) foreach (var r in replaced.Where(r => !r.Busy).ToList()) { replaced.Remove(r); r.Dispose(); }
                foreach (var isOwn in new[] { false, true })
                {
                    // Each of the two connections is checked every 10 seconds.
                    var cur = isOwn ? own : current;
                    if (cur == null || cur.Dead) continue;
                    var now = DateTime.UtcNow;
                    // Idle means no open streams and no Finished for 30 seconds on the own
                    // connection, or 300 on the ordinary one. A connection never used counts from
                    // its creation.
                    if (!cur.Busy && now - cur.Used > TimeSpan.FromSeconds(isOwn ? OwnIdleSeconds : IdleSeconds))
                    {
                        // idle too long: let it go
                        if (isOwn) lock (ownGate) { if (own == cur) own = null; }
                        else lock (gate) { if (current == cur) current = null; }
                        // The field is cleared only if it still holds this session, so a
                        // replacement made meanwhile is kept.
                        cur.Dispose();
                    }
                    else if (now - cur.LastIn > TimeSpan.FromSeconds(75) && now - cur.LastOut < TimeSpan.FromSeconds(75))
                        cur.Dispose();       // a connection to nowhere: frames go out, nothing comes back
                    else if (now - cur.LastOut > TimeSpan.FromSeconds(30) || now - cur.LastIn > TimeSpan.FromSeconds(30))
                    {
                        // After 30 quiet seconds in either direction, a Ping with 8 random bytes
                        // goes out on id 0. The gateway's echo refreshes LastIn.
                        var probe = new byte[8]; rnd.NextBytes(probe);
                        try { cur.Write(Ptls.Frame2(Ptls.Ping, 0, probe)); }
                        catch (IOException) { }
                    }
                }
            }
        }
    }
}
