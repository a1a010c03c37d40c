/*
 * Runs a DNS listener on loopback port 53 over UDP and TCP for IPv4 and IPv6. It settles each
 * query locally through DnsAnswerer and relays the rest to the upstream servers. Start binds the
 * listeners once, and each bound socket gets its own receive loop; every datagram and every TCP
 * connection is then served on its own task. The block list, safe-search map and upstream list are
 * swapped whole through volatile fields, so handlers read a consistent snapshot without locking.
 * DisposeAsync cancels the shared token and closes every listener, and HealthCheckAsync probes the
 * running listener from outside.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Guardian.Core;

namespace Guardian.Service.Dns;

/// <summary>
/// Website filtering without breaking the adapter's DNS.
///
/// The filter listens on 127.0.0.1:53. Queries it does not answer itself go on to the same place
/// the adapter's own DNS server would have sent them, and the answer comes back unchanged.
/// </summary>
public sealed class DnsProxyServer : IAsyncDisposable
{
    /// <summary>
    /// This budget applies to each upstream separately, so with three upstreams that all time out,
    /// a query waits about six seconds before getting SERVFAIL.
    /// </summary>
    static readonly TimeSpan UpstreamTimeout = TimeSpan.FromSeconds(2);

    readonly CancellationTokenSource _cts = new();
    readonly List<IDisposable> _listeners = new();

    /// <summary>
    /// These three fields are only ever replaced with a new object, never changed in place, so a
    /// handler that read one keeps a stable copy for the whole query.
    /// </summary>
    volatile DnsBlockList _blockList = DnsBlockList.Empty;
    volatile IPEndPoint[] _upstreams = Array.Empty<IPEndPoint>();
    volatile IReadOnlyDictionary<string, (IPAddress, IPAddress)> _safeSearch = new Dictionary<string, (IPAddress, IPAddress)>(StringComparer.Ordinal);

    /// <summary>
    /// Passed to DnsAnswerer.Decide on every query; what it changes is decided there.
    /// </summary>
    public volatile bool Paused;

    public bool IsRunning { get; private set; }

    public int ContentCount => _blockList.ContentCount;

    public int AdCount => _blockList.AdCount;

    public IReadOnlyList<IPEndPoint> Upstreams => _upstreams;

    public bool Start(IEnumerable<IPAddress> upstreams)
    {
        UpdateUpstreams(upstreams);

        var v4 = TryBindUdp(new IPEndPoint(IPAddress.Loopback, 53));
        TryBindTcp(new IPEndPoint(IPAddress.Loopback, 53));

        // And IPv6, so Windows preferring ::1 still lands here.
        TryBindUdp(new IPEndPoint(IPAddress.IPv6Loopback, 53));
        TryBindTcp(new IPEndPoint(IPAddress.IPv6Loopback, 53));

        // Success depends only on the IPv4 UDP bind. A failed TCP or IPv6 bind is logged but still
        // leaves the filter counted as running.
        IsRunning = v4;
        GuardianLog.Write(v4 ? "website filter listening on 127.0.0.1:53 (UDP and TCP)" : "website filter FAILED to bind 127.0.0.1:53");
        return v4;
    }

    bool TryBindUdp(IPEndPoint ep)
    {
        try
        {
            var udp = new UdpClient(ep.AddressFamily);
            udp.Client.Bind(ep);
            _listeners.Add(udp);
            // The loop task is not awaited; it ends when the shared token is cancelled.
            _ = UdpLoopAsync(udp, _cts.Token);
            return true;
        }
        catch (Exception ex)
        {
            GuardianLog.Write($"website filter UDP bind {ep} failed: {ex.Message}");
            return false;
        }
    }

    bool TryBindTcp(IPEndPoint ep)
    {
        try
        {
            var tcp = new TcpListener(ep);
            tcp.Start(64);
            // Wrapped so that one Dispose call in DisposeAsync stops the TCP listener just as it
            // closes the UDP clients.
            _listeners.Add(new ListenerHandle(tcp));
            _ = TcpLoopAsync(tcp, _cts.Token);
            return true;
        }
        catch (Exception ex)
        {
            GuardianLog.Write($"website filter TCP bind {ep} failed: {ex.Message}");
            return false;
        }
    }

    public void UpdateBlockList(IEnumerable<string> content, IEnumerable<string> ads, IEnumerable<string> exceptions) =>
        _blockList = new DnsBlockList(content, ads, exceptions);

    public void UpdateSafeSearch(IEnumerable<SafeSearchEntry> entries)
    {
        var map = new Dictionary<string, (IPAddress, IPAddress)>(StringComparer.Ordinal);
        // Keys are lowercased, and if two entries have the same host the later one wins.
        foreach (var e in entries) map[e.Host.ToLowerInvariant()] = (e.V4, e.V6);
        _safeSearch = map;
    }

    public void UpdateUpstreams(IEnumerable<IPAddress> upstreams)
    {
        // Never forward to ourselves.
        var list = upstreams.Where(a => !DnsOriginals.IsOurs(a)).Distinct().Select(a => new IPEndPoint(a, 53)).ToArray();
        // IPEndPoint compares by address and port, and SequenceEqual also checks order. The same
        // servers in a new order therefore count as a change and are logged, because forwarding
        // tries them in that order.
        if (list.SequenceEqual(_upstreams)) return;

        _upstreams = list;
        GuardianLog.Write("website filter forwards to: " + (list.Length == 0 ? "(none known)" : string.Join(", ", list.Select(e => e.Address))));
    }

    // ------------------------------------------------------------------ serving

    async Task UdpLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult req;
            // Cancellation ends the loop. Any other receive error just skips to the next datagram.
            try { req = await udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch { continue; }

            // Each datagram is handled on its own task, so a slow upstream cannot hold up
            // receiving. A null or empty reply sends nothing back.
            _ = Task.Run(async () =>
            {
                var reply = await HandleAsync(req.Buffer, tcp: false, ct);
                if (reply is { Length: > 0 })
                {
                    try { await udp.SendAsync(reply, reply.Length, req.RemoteEndPoint); }
                    catch { }
                }
            }, ct);
        }
    }

    async Task TcpLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch { continue; }

            _ = Task.Run(() => ServeTcpClientAsync(c, ct), ct);
        }
    }

    async Task ServeTcpClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();

                // Clients keep a connection open and send several queries down it.
                while (!ct.IsCancellationRequested)
                {
                    // A fresh ten-second idle timer starts before each request. If it fires, the
                    // read throws, the outer catch swallows the exception and the connection
                    // closes. Handling the request itself uses only the service token, so the idle
                    // timer does not limit upstream time.
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    idle.CancelAfter(TimeSpan.FromSeconds(10));

                    var request = await ReadFramedAsync(stream, idle.Token);
                    // Null means the client closed the connection or sent a zero length prefix.
                    if (request is null) return;

                    var reply = await HandleAsync(request, tcp: true, ct);
                    if (reply is not { Length: > 0 }) return;

                    await stream.WriteAsync(Framed(reply), ct);
                }
            }
            catch { }
        }
    }

    async Task<byte[]?> HandleAsync(byte[] query, bool tcp, CancellationToken ct)
    {
        try
        {
            // Decide either supplies a finished reply or asks for the query to be forwarded.
            var decision = DnsAnswerer.Decide(query, _blockList, _safeSearch, Paused);
            if (!decision.Forward)
            {
                // Type 1 is an A query, so a name looked up for both A and AAAA adds one to the
                // counter, not two.
                if (decision.Decision == BlockDecision.Blocked && decision.Type == 1)
                    BlockCounter.Increment();

                return decision.Reply;
            }

            // A local snapshot keeps a concurrent UpdateUpstreams from changing the list in the
            // middle of the loop.
            var upstreams = _upstreams;
            var answer = tcp ? await ForwardTcpAsync(query, upstreams, ct) : await ForwardUdpAsync(query, upstreams, ct);
            // Also covers an empty upstream list: the client gets SERVFAIL rather than silence.
            return answer ?? DnsMessage.BuildServFail(query);
        }
        catch (Exception ex)
        {
            GuardianLog.Write("website filter: query failed: " + ex.Message);
            return DnsMessage.BuildServFail(query);
        }
    }

    static async Task<byte[]?> ForwardUdpAsync(byte[] query, IPEndPoint[] ups, CancellationToken ct)
    {
        foreach (var up in ups)
        {
            try
            {
                using var sock = new UdpClient(up.AddressFamily);
                // Connecting the socket means the system only delivers datagrams from this
                // upstream. The loop below still drops any that do not answer this query.
                sock.Connect(up);

                await sock.SendAsync(query, query.Length);

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(UpstreamTimeout);

                UdpReceiveResult r;
                do
                {
                    // Ignore stray packets that are not the answer we asked for.
                    r = await sock.ReceiveAsync(timeout.Token);
                }
                while (!DnsMessage.Answers(r.Buffer, query));

                return r.Buffer;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (OperationCanceledException) { return null; }
            catch { }
        }

        return null;
    }

    static async Task<byte[]?> ForwardTcpAsync(byte[] query, IPEndPoint[] ups, CancellationToken ct)
    {
        foreach (var up in ups)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(UpstreamTimeout);

                using var client = new TcpClient(up.AddressFamily);
                await client.ConnectAsync(up, timeout.Token);

                var stream = client.GetStream();
                await stream.WriteAsync(Framed(query), timeout.Token);

                var answer = await ReadFramedAsync(stream, timeout.Token);
                // A missing or mismatched answer falls through to the next upstream.
                if (answer is not null && DnsMessage.Answers(answer, query)) return answer;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (OperationCanceledException) { return null; }
            catch { }
        }

        return null;
    }

    // --------------------------------------------------------------- TCP framing

    static byte[] Framed(byte[] m)
    {
        // The TCP form of DNS puts a two-byte big-endian length before each message. For example,
        // 300 bytes gives 0x01 then 0x2C.
        var f = new byte[m.Length + 2];
        f[0] = (byte)(m.Length >> 8);
        f[1] = (byte)m.Length;
        m.CopyTo(f, 2);
        return f;
    }

    static async Task<byte[]?> ReadFramedAsync(Stream s, CancellationToken ct)
    {
        var len = new byte[2];
        if (!await ReadExactlyAsync(s, len, ct)) return null;

        // Rebuilds the length from the prefix: 0x01, 0x2C gives 256 + 44 = 300.
        var n = (len[0] << 8) | len[1];
        if (n == 0) return null;

        var buf = new byte[n];
        return await ReadExactlyAsync(s, buf, ct) ? buf : null;
    }

    static async Task<bool> ReadExactlyAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        var got = 0;
        while (got < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(got), ct);
            // Zero bytes read means the stream ended before the buffer was full, and the message
            // is treated as missing.
            if (n == 0) return false;
            got += n;
        }

        return true;
    }

    // ---------------------------------------------------------------- diagnostics

    /// <summary>
    /// Asks the filter for a name only it answers, and checks the reply. The filter can be up with
    /// the adapter pointed at it and still not answer, and then every name resolves to nothing. This
    /// catches that, because it is exactly the state the machine must never be left in.
    /// </summary>
    public static async Task<bool> HealthCheckAsync()
    {
        try
        {
            var query = BuildHealthQuery();

            // Probes only the IPv4 UDP listener, the one Start requires.
            using var sock = new UdpClient(AddressFamily.InterNetwork);
            sock.Connect(new IPEndPoint(IPAddress.Loopback, 53));
            await sock.SendAsync(query, query.Length);

            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            var r = await sock.ReceiveAsync(t.Token);

            var answer = r.Buffer;
            // The check expects the reply to end with the four HealthV4 address bytes, that is,
            // the data of the single A record.
            var expect = DnsAnswerer.HealthV4.GetAddressBytes();

            return DnsMessage.Answers(answer, query)
                && answer.Length >= 4
                && answer.AsSpan(answer.Length - 4).SequenceEqual(expect);
        }
        catch { return false; }
    }

    static byte[] BuildHealthQuery()
    {
        // A twelve-byte DNS header: a random 16-bit ID, flags 0x0100 asking for recursion, one
        // question, and zero answer, authority and additional records.
        var m = new List<byte>
        {
            (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256),
            1, 0, 0, 1, 0, 0, 0, 0, 0, 0
        };

        foreach (var label in DnsAnswerer.HealthName.Split('.'))
        {
            m.Add((byte)label.Length);
            m.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }

        // A zero byte ends the name, followed by QTYPE 1 (A) and QCLASS 1 (IN).
        m.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        return m.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before closing the sockets makes the loops see cancellation and break.
        // Otherwise, closing a socket first would land in their catch-and-continue branch.
        _cts.Cancel();
        foreach (var l in _listeners) { try { l.Dispose(); } catch { } }
        await Task.CompletedTask;
        _cts.Dispose();
    }

    /// <summary>Stops a TcpListener while still letting us hold it in the same list as the UDP client.</summary>
    sealed class ListenerHandle : IDisposable
    {
        private readonly TcpListener _l;
        public ListenerHandle(TcpListener l) => _l = l;
        public void Dispose() { try { _l.Stop(); } catch { } }
    }
}
