using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner {
  // One-shot HTTP endpoint: GET serves the phone page, POST takes exactly one image.
  //
  // Bound to the chosen address only.
  internal sealed class PhoneServer : IDisposable {
    /// <summary>
    /// Checked against Content-Length before any body is read and as a running total while chunks
    /// arrive; 15 * 1024 * 1024 = 15,728,640 bytes.
    /// </summary>
    public const int MaxBody = 15 * 1024 * 1024;     // generous for modern phone photos
    private const int HeaderLimit = 16 * 1024;       // header bytes before the blank line
    private const int HeaderTimeoutMs = 15000;       // full header must arrive by then
    private const int BodyTimeoutMs = 20000;         // body read idle
    private static readonly TimeSpan BodyDeadline = TimeSpan.FromMinutes(3);
    private static TimeSpan lifetime = TimeSpan.FromMinutes(10);
    // Accepted content types. Kept narrow so this stays a "photo upload", not a general file drop.
    private static readonly string[] ImageTypes = new[] {
      "image/jpeg", "image/jpg", "image/pjpeg", "image/png", "image/webp",
      "image/heic", "image/heif", "image/gif", "image/bmp", "image/tiff",
      // Android sometimes labels camera media this way; the bytes are still checked below.
      "application/octet-stream" };

    // How long the address stays usable. Short on purpose: a QR code taken off a drawer
    // stops working quickly, and a capture session shouldn't leave a window open.
    // Settable but capped at ten minutes.
    public static TimeSpan Lifetime {
      get { return lifetime; }
      // Values outside (0, 10 minutes] are ignored and the previous lifetime is kept.
      set { if (value > TimeSpan.Zero && value <= TimeSpan.FromMinutes(10)) lifetime = value; }
    }

    private readonly TcpListener listener;
    private readonly Thread thread;
    private readonly string token;
    private readonly string hostHeader;
    private readonly string siteLink;    // link passed to the phone page
    private volatile bool stopping;

    public IPAddress Address { get; private set; }
    public int Port { get; private set; }
    public string Url { get; private set; }
    public DateTime StartedUtc { get; private set; }
    // Built from StartedUtc rather than a live clock read so
    // the countdown a client shows and this deadline can't drift apart.
    public DateTime ExpiresUtc { get { return StartedUtc + Lifetime; } }
    public bool Running { get { return !stopping; } }

    public event Action<byte[]> PhotoReceived;
    public event Action<string> RequestHandled;
    public event Action Expired;

    private PhoneServer(IPAddress address, string siteLink) {
      this.siteLink = siteLink;
      this.token = NewToken();
      // Port 0 lets the OS pick a free port, so Port can only be read after Start.
      this.listener = new TcpListener(address, 0);
      listener.ExclusiveAddressUse = true;
      // Backlog of one: the loop serves a single connection at a time, and Handle uses Pending()
      // to see whether another one is waiting.
      listener.Start(1);
      this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
      this.Address = address;
      this.hostHeader = address + ":" + Port.ToString(CultureInfo.InvariantCulture);
      this.Url = "http://" + hostHeader + "/s/" + token;
      this.StartedUtc = DateTime.UtcNow;
      this.thread = new Thread(Loop);
      thread.IsBackground = true;
      thread.Name = "phone-upload";
      thread.Start();
    }

    public static PhoneServer Start(IPAddress address, string siteLink) { return new PhoneServer(address, siteLink); }

    public void Stop() {
      stopping = true;
      try { listener.Stop(); } catch (SocketException) { }
    }
    public void Dispose() { Stop(); }

    private static string NewToken() {
      var b = new byte[18];
      using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
      // 18 bytes encode to exactly 24 Base64 characters with no padding; '+' and '/' are swapped
      // so the token stays a single path segment.
      return Convert.ToBase64String(b).Replace('+', 'x').Replace('/', 'z').TrimEnd('=');
    }

    // NetworkInterface names/descriptions that are never the LAN the phone is on.
    private static readonly Regex NoisyInterface = new Regex(
      @"hyper-v|vethernet|virtualbox|vmware|\bwsl\b|vpn|virtual|tap-|\btap\b|tunnel|loopback|bluetooth|zerotier|tailscale|wireguard|hamachi|npcap|docker|nordlynx|openvpn|fortinet|cisco anyconnect|pangp|teredo|isatap",
      RegexOptions.IgnoreCase);

    // The address the phone can reach. Enumerated directly rather than relying on
    // Dns.GetHostAddresses order, which is how a VPN/virtual adapter gets picked.
    //
    // An interface must have an operational IPv4 *gateway* to be eligible: a machine's
    // real network always has one, while a virtual switch or VPN adapter configures a
    // private address with no gateway. Among eligible ones, an adapter whose unicast
    // address shares a subnet with its own gateway scores higher.
    public static IPAddress FindLanAddress(out string adapter) {
      adapter = null;
      IPAddress best = null;
      // Ties keep the first address found, because a candidate must score strictly higher to
      // replace it.
      int bestScore = int.MinValue;

      NetworkInterface[] nics;
      try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
      catch (NetworkInformationException) { return null; }

      foreach (var nic in nics) {
        try {
          if (nic.OperationalStatus != OperationalStatus.Up) continue;
          if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
              nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
              nic.NetworkInterfaceType == NetworkInterfaceType.Ppp) continue;   // VPN shows here
          if (NoisyInterface.IsMatch(nic.Name + " " + nic.Description)) continue;

          var props = nic.GetIPProperties();
          var gateways = props.GatewayAddresses.Select(g => g.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
            .ToList();
          if (gateways.Count == 0) continue;   // a LAN adapter has a gateway; virtual/VPN ones don't

          foreach (var ua in props.UnicastAddresses) {
            var a = ua.Address;
            if (a.AddressFamily != AddressFamily.InterNetwork) continue;
            if (!IsPrivate(a)) continue;

            int score = 0;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 3;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                || nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) score += 3;
            if (ua.IPv4Mask != null && gateways.Any(g => SameSubnet(a, g, ua.IPv4Mask)))
              score += 4;                       // shares a subnet with its own gateway
            if (a.GetAddressBytes()[0] == 192) score += 1;   // most home LANs

            if (score > bestScore) {
              bestScore = score;
              best = a;
              // Any type other than Wireless80211 is labelled "Ethernet".
              adapter = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet";
            }
          }
        } catch (NetworkInformationException) {
        } catch (PlatformNotSupportedException) { }
      }
      // Null when no interface qualifies, or when enumeration itself failed.
      return best;
    }

    public static bool IsPrivate(IPAddress a) {
      var b = a.GetAddressBytes();
      // IPv6 and anything other than four bytes is never private here.
      if (b.Length != 4) return false;
      return (b[0] == 10)
          || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
          || (b[0] == 192 && b[1] == 168);
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask) {
      var x = a.GetAddressBytes(); var y = b.GetAddressBytes(); var m = mask.GetAddressBytes();
      if (x.Length != 4 || y.Length != 4 || m.Length != 4) return false;
      for (int i = 0; i < 4; i++)
        if ((x[i] & m[i]) != (y[i] & m[i])) return false;
      return true;
    }

    private void Loop() {
      // Fires once after Lifetime. The stopping check keeps Expired from firing after an explicit
      // Stop.
      var timeout = new Timer(_ => {
        if (stopping) return;
        Stop();
        var x = Expired; if (x != null) x();
      }, null, Lifetime, TimeSpan.FromMilliseconds(-1));

      try {
        while (!stopping) {
          TcpClient client;
          try { client = listener.AcceptTcpClient(); }
          catch (SocketException) { break; }            // listener stopped
          catch (ObjectDisposedException) { break; }   // listener disposed
          catch (InvalidOperationException) { break; }

          // Stop can land while AcceptTcpClient is returning; a connection accepted then is closed
          // unserved.
          if (stopping) { client.Close(); break; }
          try { Handle(client); }
          catch (IOException) { /* peer reset: not an error to log */ }
          catch (SocketException) { }
          catch (ObjectDisposedException) { }
          catch (Exception ex) { KitProgram.LogError(ex); }
          finally { client.Dispose(); }
        }
      } finally { timeout.Dispose(); stopping = true; }
    }

    private void Handle(TcpClient client) {
      client.NoDelay = true;
      client.ReceiveTimeout = HeaderTimeoutMs;
      client.SendTimeout = BodyTimeoutMs;
      var ns = client.GetStream();

      // A TCP connection isn't a request. Browsers keep a second socket in
      // reserve that sends nothing while the first one uploads, so a blocking
      // read here would stall on that idle socket until its timeout. The pause
      // stays short so real browser preconnects shed quickly when another socket produced data.
      var since = DateTime.UtcNow;
      // Polls in 100 ms steps (the argument is microseconds) so stopping is noticed promptly.
      while (!client.Client.Poll(100000, SelectMode.SelectRead)) {
        if (stopping) return;
        var idle = DateTime.UtcNow - since;
        if (idle > TimeSpan.FromMilliseconds(HeaderTimeoutMs)) return;              // nothing ever sent
        if (idle > TimeSpan.FromMilliseconds(1200) && listener.Pending()) return;  // preconnect likely
      }

      string error;
      var req = ReadHead(ns, out error);
      if (req == null) {
        // A null error means timeout or close, which gets no reply at all.
        if (error != null) Respond(ns, 400, "text/plain; charset=utf-8", error, method: "BAD");
        return;   // nothing from that connection
      }

      var path = req.Target;
      int q = path.IndexOf('?');
      // The query string is dropped, so "/s/<token>?x=1" still matches.
      if (q >= 0) path = path.Substring(0, q);
      // The exact token path only. Authentication comes from the URL secret, but the path
      // must match.
      string reqHost;
      req.Headers.TryGetValue("host", out reqHost);
      // Both "/s/<token>" and "/s/<token>/" are accepted; every other path gets 404 before Host is
      // checked.
      if (!FixedEquals(path, "/s/" + token) && !FixedEquals(path, "/s/" + token + "/")) {
        Respond(ns, 404, "text/plain; charset=utf-8", "Not found", method: req.Method);
        return;
      }
      // Host must name this endpoint; a DNS-rebinding page arrives with its own host.
      if (reqHost == null || !string.Equals(reqHost.Trim(), hostHeader, StringComparison.OrdinalIgnoreCase)) {
        Respond(ns, 400, "text/plain; charset=utf-8", "Wrong host", method: req.Method);
        return;
      }

      if (req.Method == "GET" || req.Method == "HEAD") {
        // HEAD builds the full page only to learn its length.
        var body = Encoding.UTF8.GetBytes(PhonePage.Html(siteLink));
        // HEAD advertises the real length but sends nothing (RFC 9112 section 6.3).
        Respond(ns, 200, "text/html; charset=utf-8", req.Method == "HEAD" ? null : body,
          lengthOverride: body.Length, method: req.Method,
          extra: new[] { "Content-Security-Policy: default-src 'none'; img-src blob: data:; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src 'self'; form-action 'self'; base-uri 'none'; frame-ancestors 'none'" });
        return;
      }
      if (req.Method != "POST") {
        Respond(ns, 405, "text/plain; charset=utf-8", "Method not allowed", method: req.Method, extra: new[] { "Allow: GET, POST" });
        return;
      }
      Upload(client, ns, req);
    }

    // Exactly one image. Each check usually answers something sensible, but not every
    // failure does: a stream rejected because a later chunk was bad is closed mid-body,
    // and the client may see a dropped connection rather than a status line.
    private void Upload(TcpClient client, NetworkStream ns, Request req) {
      string te, cl, ct, expect;
      req.Headers.TryGetValue("transfer-encoding", out te);
      req.Headers.TryGetValue("content-length", out cl);
      req.Headers.TryGetValue("content-type", out ct);
      req.Headers.TryGetValue("expect", out expect);

      // Content-Type alone does not identify an image, but it rejects random bytes early. The real
      // check below is the magic header decode.
      var mime = (ct ?? "").Split(';')[0].Trim().ToLowerInvariant();
      if (!ImageTypes.Contains(mime)) {
        RejectBody(client, ns, 415, "Only photos can be sent.");
        return;
      }

      bool chunked = false;
      long length = 0;
      if (te != null) {
        if (!string.Equals(te.Trim(), "chunked", StringComparison.OrdinalIgnoreCase)) {
          RejectBody(client, ns, 501, "Unsupported transfer encoding."); return;
        }
        // Both framing headers together are refused rather than letting one override the other.
        if (cl != null) { RejectBody(client, ns, 400, "Bad request."); return; }
        chunked = true;
      } else {
        if (cl == null) { RejectBody(client, ns, 411, "Length required."); return; }
        // NumberStyles.None refuses signs, inner spaces and hex, so "+5" and "0x10" fail. A merged
        // duplicate such as "5, 5" also fails here.
        if (!long.TryParse(cl.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length) || length <= 0) {
          RejectBody(client, ns, 400, "Bad length."); return;
        }
        if (length > MaxBody) { RejectBody(client, ns, 413, "The photo is larger than 15 MB."); return; }
      }

      // A browser holds the body until this interim response; Android often sends it and
      // waits. Honour what was asked instead of stalling, but answer anything unintelligible.
      if (expect != null) {
        if (!string.Equals(expect.Trim(), "100-continue", StringComparison.OrdinalIgnoreCase)) {
          RejectBody(client, ns, 417, "Expectation failed."); return;
        }
        var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
        ns.Write(go, 0, go.Length);
      }

      // From here on, each read may sit idle for the body timeout rather than the shorter header
      // timeout.
      client.ReceiveTimeout = BodyTimeoutMs;
      var reader = new BodyReader(ns, req.Leftover, DateTime.UtcNow + BodyDeadline);
      string failure;
      var data = chunked
        ? reader.ReadChunked(MaxBody, out failure)
        : reader.ReadExactly((int)length, out failure);

      if (data == null) {
        // "too large" only comes from the chunked path; Content-Length was capped earlier.
        if (failure == "too large") { RejectBody(client, ns, 413, "The photo is larger than 15 MB."); return; }
        if (failure != "timeout" && failure != "closed") { Respond(ns, 400, "text/plain; charset=utf-8", "Bad upload.", method: "POST"); return; }
        // The connection timed out or closed part-way through. Nothing decoded, nothing counted, and
        // console output names no address, token, or file contents.
        Report("POST " + failure);
        return;
      }

      // The declared type is a claim; the bytes are the truth.
      if (!Imaging.LooksLikeImage(data)) {
        Respond(ns, 415, "text/plain; charset=utf-8", "That file isn't a photo.", method: "POST");
        return;
      }
      // The phone is answered before the handler runs. The handler runs on this thread, so no new
      // connection is accepted until it returns.
      Respond(ns, 200, "application/json", "{\"ok\":true}", method: "POST");

      var h = PhotoReceived;
      if (h != null) h(data);
    }

    // Answer, then give back the bytes the peer has already sent.
    //
    // Closing with unread data in the receive queue makes Windows answer with a reset,
    // and the status line can be lost. Shutting our send side first tells the peer
    // nothing more is coming while leaving our reply intact; draining then frees the
    // receive queue so close() is a plain FIN rather than RST.
    private void RejectBody(TcpClient client, NetworkStream ns, int code, string text) {
      Respond(ns, code, "text/plain; charset=utf-8", text, method: "POST");
      try {
        // Shutting the send side must follow Respond, or the reply would be cut off.
        client.Client.Shutdown(SocketShutdown.Send);
        client.ReceiveTimeout = 1000;
        var junk = new byte[HeaderLimit];
        int drained = 0;
        var stopAt = DateTime.UtcNow.AddSeconds(1.5);
        // Drains at most 256 KiB or 1.5 seconds, whichever comes first, so an endless sender can't
        // hold the thread.
        while (drained < 256 * 1024 && DateTime.UtcNow < stopAt) {
          int n = ns.Read(junk, 0, junk.Length);
          if (n <= 0) break;
          drained += n;
        }
      } catch (IOException) { } catch (SocketException) { }
    }

    // Byte-for-byte, no early exit: comparing "/s/xx" against a full guess shouldn't tell
    // an attacker how much of a prefix matched.
    private static bool FixedEquals(string a, string b) {
      if (a == null || b == null) return false;
      // A length mismatch is folded into diff, and the loop still walks the shorter string in
      // full.
      int diff = a.Length ^ b.Length;
      for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
      return diff == 0;
    }

    // ---------------------------------------------------------- request head

    private sealed class Request {
      public string Method, Target, Version;
      public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      public byte[] Leftover;   // body bytes that arrived with the head
    }

    private static Request ReadHead(NetworkStream ns, out string error) {
      error = null;
      var buf = new byte[HeaderLimit];
      int have = 0, end = -1;
      var deadline = DateTime.UtcNow.AddMilliseconds(HeaderTimeoutMs);
      while (end < 0) {
        // Sixteen KiB with no blank line is answered with 400 instead of being dropped.
        if (have >= buf.Length) { error = "Header too large"; return null; }
        // The deadline is only checked between reads; ReceiveTimeout bounds each single read.
        if (DateTime.UtcNow > deadline) return null;   // header timeout: drop silently
        int n = ns.Read(buf, have, buf.Length - have);
        if (n <= 0) return null;                       // connection closed before any head
        int from = Math.Max(0, have - 3);              // the 4-byte terminator can straddle reads
        have += n;
        for (int i = from; i + 3 < have; i++) {
          if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10) { end = i; break; }
        }
      }
      // end points at the first CR of the terminator, so head excludes the blank line.
      var head = Encoding.ASCII.GetString(buf, 0, end);
      var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
      // The request line must split on single spaces into exactly three parts; a double space
      // fails.
      var rl = lines[0].Split(' ');
      if (rl.Length != 3 || !Regex.IsMatch(rl[0], "^[A-Z]{3,10}$") ||
          !rl[1].StartsWith("/", StringComparison.Ordinal) || !rl[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) {
        error = "Bad request"; return null;
      }
      var r = new Request { Method = rl[0], Target = rl[1], Version = rl[2] };
      for (int i = 1; i < lines.Length; i++) {
        var line = lines[i];
        if (line.Length == 0) continue;
        if (line[0] == ' ' || line[0] == '\t') { error = "Bad header"; return null; }  // obs-fold (RFC 7230 section 3.2.4)
        int colon = line.IndexOf(':');
        if (colon <= 0) { error = "Bad header"; return null; }
        var key = line.Substring(0, colon).Trim();
        var val = line.Substring(colon + 1).Trim();
        // Names with spaces, control characters or non-ASCII are refused, so no header can hide
        // behind whitespace.
        if (key.Length == 0 || key.Any(ch => ch <= ' ' || ch > '~')) { error = "Bad header"; return null; }
        string prev;
        if (r.Headers.TryGetValue(key, out prev)) {
          // Two framing headers, or a repeated Host, is how requests get smuggled past
          // a front-end. Rejects rather than guessing which one was meant.
          if (key.Equals("content-length", StringComparison.OrdinalIgnoreCase) && prev != val) { error = "Bad header"; return null; }
          if (key.Equals("host", StringComparison.OrdinalIgnoreCase) || key.Equals("transfer-encoding", StringComparison.OrdinalIgnoreCase)) { error = "Bad header"; return null; }
          // Other repeated headers are joined the way HTTP lists are.
          r.Headers[key] = prev + ", " + val;
        } else r.Headers[key] = val;
      }
      // Bytes past the terminator belong to the body and are handed to BodyReader.
      int rest = have - (end + 4);
      r.Leftover = new byte[Math.Max(0, rest)];
      if (rest > 0) Array.Copy(buf, end + 4, r.Leftover, 0, rest);
      return r;
    }

    // ---------------------------------------------------------- body reading

    private sealed class BodyReader {
      private readonly NetworkStream ns;
      private readonly DateTime deadline;
      private byte[] pending; private int pendingPos;

      public BodyReader(NetworkStream ns, byte[] leftover, DateTime deadline) {
        this.ns = ns; this.deadline = deadline; this.pending = leftover ?? new byte[0];
      }

      private int Read(byte[] buf, int off, int count) {
        // Bytes that arrived with the header are read first, exactly once.
        if (pendingPos < pending.Length) {
          int n = Math.Min(count, pending.Length - pendingPos);
          Array.Copy(pending, pendingPos, buf, off, n);
          pendingPos += n;
          return n;
        }
        // ReceiveTimeout covers the idle case; this bounds a 10-byte-at-a-time drip,
        // which would otherwise pin a worker indefinitely.
        if (DateTime.UtcNow > deadline) throw new TimeoutException();
        return ns.Read(buf, off, count);
      }

      // Exact Content-Length only: the request declared its framing and the bytes must match it.
      public byte[] ReadExactly(int length, out string error) {
        error = null;
        var data = new byte[length];
        int have = 0;
        try {
          while (have < length) {
            int n = Read(data, have, length - have);
            if (n <= 0) { error = "closed"; return null; }
            have += n;
          }
        } catch (TimeoutException) { error = "timeout"; return null; }
        catch (IOException) { error = "timeout"; return null; }
        return data;
      }

      // A chunk-size line, with its terminator. Bounded so a body that never sends a line
      // end can't be buffered until the process runs out of memory.
      private string ReadLine(int max) {
        var sb = new StringBuilder();
        var one = new byte[1];
        // Returns null once more than max characters arrive without LF. ReadLine(2) accepts only
        // CRLF or a bare LF.
        while (sb.Length <= max) {
          int n = Read(one, 0, 1);
          if (n <= 0) return null;
          // A bare LF ends the line as well as CRLF; a trailing CR is trimmed.
          if (one[0] == 10) return sb.ToString().TrimEnd('\r');
          sb.Append((char)one[0]);
        }
        return null;
      }

      public byte[] ReadChunked(int max, out string error) {
        error = null;
        var ms = new MemoryStream();
        try {
          for (;;) {
            var size = ReadLine(1024);
            if (size == null) { error = "bad chunk"; return null; }
            // Chunk extensions after ';' are ignored.
            var hex = size.Split(';')[0].Trim();
            int len;
            if (hex.Length == 0 || hex.Length > 8 ||
                !int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out len) || len < 0) {
              error = "bad chunk"; return null;
            }
            if (len == 0) {
              // Optional trailers, then a blank line. Bounded, and their contents ignored.
              for (int t = 0; t < 32; t++) {
                var trailer = ReadLine(1024);
                if (trailer == null) { error = "bad chunk"; return null; }
                if (trailer.Length == 0) return ms.ToArray();
              }
              error = "bad chunk"; return null;
            }
            // Checked before reading, so an oversized chunk is never buffered.
            if (ms.Length + len > max) { error = "too large"; return null; }
            // On failure, ReadExactly's error ("closed" or "timeout") becomes this method's error.
            var part = ReadExactly(len, out error);
            if (part == null) return null;
            ms.Write(part, 0, part.Length);
            // Each chunk is closed by CRLF.
            var crlf = ReadLine(2);
            if (crlf == null || crlf.Length != 0) { error = "bad chunk"; return null; }
          }
        } catch (TimeoutException) { error = "timeout"; return null; }
        catch (IOException) { error = "timeout"; return null; }
      }
    }

    // ---------------------------------------------------------- responses + log

    // What is reported is always derivable from the request itself, which the answers
    // already tell the remote side.
    private void Report(string what) {
      var h = RequestHandled;
      if (h != null) h(what);
    }

    private static string Reason(int code) {
      switch (code) {
        case 200: return "OK"; case 400: return "Bad Request"; case 404: return "Not Found";
        case 405: return "Method Not Allowed"; case 411: return "Length Required";
        case 413: return "Payload Too Large"; case 415: return "Unsupported Media Type";
        // Any code not listed still gets a syntactically valid status line.
        case 417: return "Expectation Failed"; case 501: return "Not Implemented"; default: return "Error";
      }
    }

    private void Respond(NetworkStream ns, int code, string type, string text,
                         int? lengthOverride = null, string method = "GET", params string[] extra) {
      // Null text sends no body, though lengthOverride can still advertise a length.
      Respond(ns, code, type, text == null ? null : Encoding.UTF8.GetBytes(text), lengthOverride, method, extra);
    }

    private void Respond(NetworkStream ns, int code, string type, byte[] body,
                         int? lengthOverride = null, string method = "GET", params string[] extra) {
      var head = new StringBuilder();
      head.Append("HTTP/1.1 ").Append(code).Append(' ').Append(Reason(code)).Append("\r\n");
      head.Append("Content-Type: ").Append(type).Append("\r\n");
      // lengthOverride wins over the real body length, which is what lets HEAD advertise a size.
      head.Append("Content-Length: ").Append(lengthOverride ?? (body == null ? 0 : body.Length)).Append("\r\n");
      head.Append("Connection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nX-Frame-Options: DENY\r\n");
      foreach (var e in extra) head.Append(e).Append("\r\n");
      head.Append("\r\n");
      var bytes = Encoding.ASCII.GetBytes(head.ToString());
      try {
        ns.Write(bytes, 0, bytes.Length);
        if (body != null) ns.Write(body, 0, body.Length);
        ns.Flush();
      } finally {
        // Method and status only: never a token, a URL, or what the image shows.
        Report(method + " " + code);
      }
    }
  }
}
