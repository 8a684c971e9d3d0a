/*
 * Sends a single HTTPS GET and parses the raw HTTP/1.1 reply into status, headers and body.
 * GetAsync resolves the host and puts the addresses in an order that alternates between IPv6 and
 * IPv4. It hands them to PatProxy.Race for a connection, then runs TLS and writes the request. It
 * reads until the server closes the stream and passes all the bytes to Read. Read splits off the
 * header block and puts together a chunked body, or takes a body sized by Content-Length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Syteto.Pat {
  /// <summary>Fetch pages over HTTPS and read a response.</summary>
  public static class PatHttp {
    /// <summary>
    /// Header names are looked up without regard to case, so "content-length" finds
    /// "Content-Length". When a header repeats, the last value wins.
    /// </summary>
    public sealed class Response { public int Status; public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); public byte[] Body = new byte[0]; }

    /// <summary>Fetch a simple HTTPS page from the network.</summary>
    public static async Task<Response> GetAsync(string url, IDictionary<string, string> headers, TimeSpan timeout) {
      var uri = new Uri(url);
      if (uri.Scheme != "https") throw new ArgumentException("https only", "url");
      var all = await Dns.GetHostAddressesAsync(uri.DnsSafeHost).ConfigureAwait(false);
      var v6 = all.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToList();
      var v4 = all.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
      // The family of the first DNS answer comes first. With an empty result, IPv4 is treated as
      // preferred and both lists are empty.
      var prefer = all.Length > 0 && all[0].AddressFamily == AddressFamily.InterNetworkV6 ? v6 : v4;
      var backup = ReferenceEquals(prefer, v6) ? v4 : v6;
      var addresses = new List<IPAddress>();
      // Interleaves the two families. For example, IPv6 [A, B] with IPv4 [C] gives A, C, B.
      for (var i = 0; i < Math.Max(prefer.Count, backup.Count); i++) { if (i < prefer.Count) addresses.Add(prefer[i]); if (i < backup.Count) addresses.Add(backup[i]); }
      var client = await PatProxy.Race(addresses, uri.Port, timeout).ConfigureAwait(false);
      // A null from Race means no address connected, and it is reported as an IOException.
      if (client == null) throw new IOException(uri.Host + " didn't answer");
      using (client)
      using (var tls = new SslStream(client.GetStream(), false)) {
        // Read and write timeouts are set only after connecting and are given in whole
        // milliseconds.
        client.ReceiveTimeout = client.SendTimeout = (int)timeout.TotalMilliseconds;
        // The server certificate is checked against the DNS host name.
        await tls.AuthenticateAsClientAsync(uri.DnsSafeHost).ConfigureAwait(false);
        // "Connection: close" makes the end of the stream mark the end of the reply.
        // "Accept-Encoding: identity" asks for an uncompressed body, and Read does not decompress.
        var req = new StringBuilder("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\nConnection: close\r\nAccept-Encoding: identity\r\n");
        foreach (var header in headers) req.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        var bytes = Encoding.ASCII.GetBytes(req.Append("\r\n").ToString());
        await tls.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        var received = new MemoryStream();
        await tls.CopyToAsync(received).ConfigureAwait(false);
        return Read(received.ToArray());
      }
    }

    /// <summary>Turn a received answer into its status, fields, and body.</summary>
    public static Response Read(byte[] raw) {
      var split = -1;
      // Looks for the first CR LF CR LF. split points to the first byte after it, where the body
      // starts.
      for (var i = 3; i < raw.Length; i++) if (raw[i - 3] == 13 && raw[i - 2] == 10 && raw[i - 1] == 13 && raw[i] == 10) { split = i + 1; break; }
      if (split < 0) throw new IOException("incomplete response");
      // Leaves out the final blank line, so head holds only the status line and the header lines.
      var head = Encoding.ASCII.GetString(raw, 0, split - 4).Split(new[] { "\r\n" }, StringSplitOptions.None);
      var first = head[0].Split(' ');
      // The status is the second space-separated token, so "HTTP/1.1 404 Not Found" gives 404. A
      // status line without a numeric second token throws.
      var response = new Response { Status = int.Parse(first[1], CultureInfo.InvariantCulture) };
      // Lines with no colon, or with a colon in the first position, are skipped.
      foreach (var line in head.Skip(1)) { var colon = line.IndexOf(':'); if (colon > 0) response.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
      var body = new MemoryStream();
      if (response.Headers.TryGetValue("Transfer-Encoding", out string v) && v.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) {
        int at = split;
        while (true) {
          int eol = IndexOf(raw, at);
          if (eol < 0) throw new IOException("bad chunk");
          // Each chunk size is hexadecimal, and anything after ';' is dropped, so "1a;x=y" gives
          // 26.
          var size = int.Parse(Encoding.ASCII.GetString(raw, at, eol - at).Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
          at = eol + 2;
          // A zero-size chunk ends the body. Any trailer lines after it are ignored.
          if (size == 0) break;
          if (at + size > raw.Length) throw new IOException("short chunk");
          // Skips the chunk data and the CR LF after it to reach the next size line.
          body.Write(raw, at, size); at += size + 2;
        }
      } else {
        // With no Content-Length, the body is everything after the headers up to the end of the
        // stream.
        int length = response.Headers.TryGetValue("Content-Length", out string cl) ? int.Parse(cl, CultureInfo.InvariantCulture) : raw.Length - split;
        if (split + length > raw.Length) throw new IOException("short body");
        body.Write(raw, split, length);
      }
      response.Body = body.ToArray();
      return response;
    }

    /// <summary>
    /// Returns the index of the CR in the next CR LF at or after from, or -1 if there is none.
    /// </summary>
    static int IndexOf(byte[] raw, int from) {
      for (var i = from; i + 1 < raw.Length; i++) if (raw[i] == 13 && raw[i + 1] == 10) return i;
      return -1;
    }
  }
}
