using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace Syteto.Pat
{
	// PatProxy: the browser-facing HTTP proxy. It serves its PAC document and
	// the browser's HTTP CONNECT and absolute-URL requests for pat hosts. Hosts
	// served through a gateway are bridged (CONNECT is terminated with the local
	// certificate). Other pat hosts are tunnelled to the fastest reachable
	// address of their zone, on the allowed ports only. Everything else is refused.
	public sealed class PatProxy : IDisposable
	{
		private readonly PatZoneStore zones;
		private readonly TcpListener listener;
		private readonly X509Certificate2 local;
		public PtlsGateways Gateways { get; private set; }
		public int Port { get; private set; }
		public string PacUrl { get { return string.Format("http://127.0.0.1:{0}/proxy.pac", Port); } }
		/// <summary>
		/// Destination ports a plain CONNECT tunnel may use; the constructor sets 80 and 443, and
		/// the set is public so callers can change it.
		/// </summary>
		public HashSet<int> Ports { get; private set; }

		// The bundled IANA TLD snapshot (lowercase, # comments), fixed at build.
		public static readonly HashSet<string> Internet = ReadInternet();
		/// <summary>
		/// Reads the embedded resource, keeps lowercase non-blank lines, and skips lines starting
		/// with '#'.
		/// </summary>
		private static HashSet<string> ReadInternet()
		{
			using (Stream data = typeof(PatProxy).Assembly.GetManifestResourceStream("iana-tlds.txt"))
			using (StreamReader reader = new StreamReader(data))
				return new HashSet<string>(
					reader.ReadToEnd().Split('\n').Select(l => l.Trim().ToLowerInvariant())
						.Where(l => l.Length > 0 && !l.StartsWith("#")));
		}

		// The generated PAC document: our endings, and endings the Internet
		// list does not know, are forwarded to this proxy; everything else
		// goes DIRECT.
		public string Pac
		{
			get
			{
				// The script tests the last label: for "shop.pat", "pat" is in ours, so it goes to
				// PROXY. For "a.zzz", an ending missing from Internet also goes to PROXY. IPv6
				// literals, all-digit hosts and dotless names go DIRECT. The ours object is
				// rebuilt from PatNames on every read, so a Learn call shows up in the next
				// download.
				return
					"var ours = {" + string.Join(",", PatNames.Endings().Select(e => "\"" + e + "\":1")) + "};\n" +
					"var internet = {" + string.Join(",", Internet.OrderBy(e => e, StringComparer.Ordinal).Select(e => "\"" + e + "\":1")) + "};\n" +
					"function FindProxyForURL(url, host) {\n" +
					"  host = host.toLowerCase();\n" +
					"  if (host.slice(-1) == \".\") host = host.slice(0, -1);\n" +
					"  var dot = host.lastIndexOf(\".\");\n" +
					"  if (dot <= 0 || host.indexOf(\":\") >= 0 || /^[0-9.]+$/.test(host)) return \"DIRECT\";\n" +
					"  var ending = host.slice(dot + 1);\n" +
					string.Format("  if (ours.hasOwnProperty(ending) || !internet.hasOwnProperty(ending)) return \"PROXY 127.0.0.1:{0}\";\n", Port) +
					"  return \"DIRECT\";\n" +
					"}\n";
			}
		}

		public PatProxy(PatZoneStore zones, X509Certificate2 local = null)
		{
			this.zones = zones;
			this.local = local;
			Ports = new HashSet<int> { 80, 443 };
			// Gateway dials block on Race with a 10 second deadline and zero stagger, which starts
			// every address at once.
			Gateways = new PtlsGateways(zones, (addresses, port) =>
				Race(addresses, port, TimeSpan.FromSeconds(10), TimeSpan.Zero).GetAwaiter().GetResult());
			// Port 0 lets the OS pick a free loopback port, and Port reads it back after Start;
			// PacUrl depends on that value.
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start(64);
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		}
		public PatProxy Start()
		{
			Task.Run(() => AcceptLoop());
			return this;
		}
		public void Dispose() { try { listener.Stop(); } catch (SocketException) {} }

		/// <summary>
		/// Runs until the listener is stopped, when the accept throws and the loop ends. Each
		/// client is handled on its own task so a slow one holds up no other.
		/// </summary>
		private async Task AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
				catch (Exception) { break; }
				Task.Run(() => Handle(client));
			}
		}

		private async Task Handle(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					(string text, byte[] rest) = await ReadHead(stream).ConfigureAwait(false);
					if (text == null) return;
					string[] first = text.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
					// Only a request line with exactly three space-separated parts (method,
					// target, version) is accepted.
					if (first.Length != 3) { await Reply(stream, 400, "Bad Request").ConfigureAwait(false); return; }
					string method = first[0], target = first[1];

					if ((method == "GET" || method == "HEAD") && target == "/proxy.pac")
					{
						byte[] body = Encoding.ASCII.GetBytes(Pac);
						byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n" +
							string.Format("Content-Length: {0}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n", body.Length));
						await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
						if (method == "GET") await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
						return;
					}
					if (method == "CONNECT")
					{
						// LastIndexOf keeps IPv6 targets whole: "[::1]:443" splits at the final
						// colon and the brackets are trimmed off. A colon at position 0 means an
						// empty host and gets a 400.
						int colon = target.LastIndexOf(':');
						int port;
						if (colon <= 0 || !int.TryParse(target.Substring(colon + 1), out port))
						{ await Reply(stream, 400, "Bad Request").ConfigureAwait(false); return; }
						string host = target.Substring(0, colon).Trim('[', ']').ToLowerInvariant().TrimEnd('.');
						if (local != null && PatNames.IsPat(host))
						{
							PatRecord record = zones.Record(host);
							if (record == null || (record.ViaGateway && port != 443)) { await Reply(stream, 502, "Bad Gateway").ConfigureAwait(false); return; }
							// TLS is terminated here only when no bytes have arrived past the
							// head. Otherwise the request falls through to the plain tunnel checks
							// below.
							if (record.ViaGateway && rest.Length == 0)
							{
								byte[] tunnel = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
								await stream.WriteAsync(tunnel, 0, tunnel.Length).ConfigureAwait(false);
								using (SslStream tls = new SslStream(stream, false))
								{
									// SslProtocols.None lets the OS choose the protocol version. A
									// failed handshake just closes the connection, because a 200
									// has already been sent.
									try { await tls.AuthenticateAsServerAsync(local, false, System.Security.Authentication.SslProtocols.None, false).ConfigureAwait(false); }
									catch (Exception) { return; }
									tls.ReadTimeout = tls.WriteTimeout = 120000;
									Ptls.Bridge(tls, host, Gateways);
								}
								return;
							}
						}
						// Addresses are looked up for recognized pat hosts and for dotted hosts
						// whose last label merely has ending shape. The next check still refuses
						// anything not recognized or on a port outside Ports.
						List<IPAddress> addresses = PatNames.IsPat(host) || (host.Contains(".") && PatNames.IsEnding(PatNames.EndingOf(host)))
							? zones.Addresses(host) : new List<IPAddress>();
						if (!PatNames.IsPat(host) || !Ports.Contains(port)) { await Reply(stream, 403, "Forbidden").ConfigureAwait(false); return; }
						TcpClient upstream = await Race(addresses, port, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
						if (upstream == null) { await Reply(stream, 502, "Bad Gateway").ConfigureAwait(false); return; }
						using (upstream)
						{
							byte[] tunnel = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
							await stream.WriteAsync(tunnel, 0, tunnel.Length).ConfigureAwait(false);
							NetworkStream up = upstream.GetStream();
							if (rest.Length > 0) await up.WriteAsync(rest, 0, rest.Length).ConfigureAwait(false);
							// Both directions copy at once. Each Copy half-closes its destination
							// when its source ends, so the tunnel closes only after both sides
							// finish.
							await Task.WhenAll(Copy(stream, up, upstream.Client), Copy(up, stream, client.Client)).ConfigureAwait(false);
						}
						return;
					}
					Uri absolute;
					if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(target, UriKind.Absolute, out absolute) && PatNames.IsPat(absolute.Host))
					{
						string host = absolute.Host.ToLowerInvariant().TrimEnd('.');
						if (zones.Record(host) == null) { await Reply(stream, 502, "Bad Gateway").ConfigureAwait(false); return; }
						// The head is rebuilt with its blank line and joined to the leftover
						// bytes, so Bridge sees the request exactly as it was sent.
						byte[] start = Encoding.GetEncoding("ISO-8859-1").GetBytes(text + "\r\n\r\n").Concat(rest).ToArray();
						Ptls.Bridge(stream, host, Gateways, false, start);
						return;
					}
					await Reply(stream, 403, "Forbidden").ConfigureAwait(false);
				}
				catch (Exception) {}
			}
		}

		/// <summary>
		/// Appends 4096-byte reads and rescans the whole buffer for CR LF CR LF after each read.
		/// The head is returned as ASCII and the trailing bytes as rest. A closed stream, or 16384
		/// bytes with no blank line, yields (null, null).
		/// </summary>
		private static async Task<(string, byte[])> ReadHead(NetworkStream stream)
		{
			MemoryStream buffer = new MemoryStream();
			byte[] chunk = new byte[4096];
			while (true)
			{
				int n = await stream.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false);
				if (n == 0) return (null, null);
				buffer.Write(chunk, 0, n);
				byte[] all = buffer.ToArray();
				for (int i = 3; i < all.Length; i++)
					if (all[i - 3] == 13 && all[i - 2] == 10 && all[i - 1] == 13 && all[i] == 10)
					{
						string head = Encoding.ASCII.GetString(all, 0, i - 3);
						byte[] rest = new byte[all.Length - i - 1];
						Array.Copy(all, i + 1, rest, 0, rest.Length);
						return (head, rest);
					}
				if (buffer.Length >= 16384) return (null, null);
			}
		}
		private static async Task Reply(Stream stream, int code, string text)
		{
			byte[] response = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", code, text));
			await stream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
		}
		private static async Task Copy(Stream from, Stream to, Socket toSocket)
		{
			byte[] chunk = new byte[65536];
			try
			{
				int n;
				while ((n = await from.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
					await to.WriteAsync(chunk, 0, n).ConfigureAwait(false);
			}
			catch (Exception) {}
			// Shutting down only the send side passes end-of-stream to the peer while the opposite
			// Copy keeps running.
			try { toSocket.Shutdown(SocketShutdown.Send); } catch (Exception) {}
		}

		// The fastest reachable address wins, under one overall deadline:
		// staggered concurrent attempts keep one slow address from costing its
		// full timeout before the next is tried. The returned client is NoDelay:
		// exchanges are small request/response pairs, so Nagle must not hold a
		// request behind an unacknowledged segment.
		public static Task<TcpClient> Race(IList<IPAddress> addresses, int port, TimeSpan timeout)
		{ return Race(addresses, port, timeout, TimeSpan.FromMilliseconds(250)); }
		// The overall deadline fixes how long the dial may take; the connection
		// attempts START one stagger apart per address in order - the next
		// begins only when no attempt has won yet - so an origin whose first
		// address is reachable pays one connect. A zero stagger starts all
		// attempts at once. Losers are disposed.
		public static async Task<TcpClient> Race(IList<IPAddress> addresses, int port, TimeSpan timeout, TimeSpan stagger)
		{
			DateTime deadline = DateTime.UtcNow + timeout;
			List<KeyValuePair<TcpClient, Task>> live = new List<KeyValuePair<TcpClient, Task>>();
			int next = 0;
			try
			{
				// With 3 addresses and a 250 ms stagger, address 0 starts at 0 ms, address 1 at
				// 250 ms if nothing has won, and address 2 at 500 ms. After that the wait runs to
				// the deadline.
				while (DateTime.UtcNow < deadline)
				{
					if (next < addresses.Count)
					{
						TcpClient candidate = new TcpClient(addresses[next].AddressFamily);
						live.Add(new KeyValuePair<TcpClient, Task>(candidate, candidate.ConnectAsync(addresses[next], port)));
						next++;
					}
					// Reached with nothing live only when every started attempt has failed and no
					// address is left, or when the list is empty.
					if (live.Count == 0) return null;
					TimeSpan remaining = deadline - DateTime.UtcNow;
					// With a zero stagger and addresses still unstarted, waiting is skipped so the
					// loop starts the next attempt at once.
					if (next >= addresses.Count || stagger > TimeSpan.Zero)
					{
						TimeSpan stageIn = next < addresses.Count ? stagger : remaining;
						Task timer = Task.Delay(stageIn < TimeSpan.Zero ? TimeSpan.Zero : stageIn);
						while (live.Count > 0)
						{
							Task done = await Task.WhenAny(live.Select(l => l.Value).Concat(new[] { timer })).ConfigureAwait(false);
							if (done == timer) break;
							KeyValuePair<TcpClient, Task> winner = live.First(l => l.Value == done);
							// The winner is removed from live before it is returned, so the
							// finally block disposes only the losers.
							live.Remove(winner);
							if (done.Status == TaskStatus.RanToCompletion)
							{
								winner.Key.NoDelay = true;
								return winner.Key;
							}
							// Reading Exception marks the failed connect as observed before its
							// client is disposed.
							_ = done.Exception;
							winner.Key.Dispose();
						}
					}
				}
				return null;
			}
			finally
			{
				foreach (KeyValuePair<TcpClient, Task> l in live) l.Key.Dispose();
			}
		}
	}
}
