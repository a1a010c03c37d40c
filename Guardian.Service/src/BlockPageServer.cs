using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Guardian.Service;

/// <summary>
/// Answers every request on 127.0.0.1:80 (and, when enabled, 127.0.0.1:443 over TLS) with the
/// deployed block page, so a blocked name that resolves to loopback shows why it does not load.
/// </summary>
public sealed class BlockPageServer : IAsyncDisposable
{
    readonly bool _enableHttpsBlock;
    readonly CancellationTokenSource _stop = new();
    readonly List<TcpListener> _listeners = new();
    readonly List<Task> _loops = new();
    // Issuing a certificate costs a key pair: one per host name for the server's life.
    readonly ConcurrentDictionary<string, X509Certificate2> _certs = new(StringComparer.OrdinalIgnoreCase);

    public BlockPageServer(bool enableHttpsBlock)
    {
        _enableHttpsBlock = enableHttpsBlock;
    }

    public void Start()
    {
        Listen(80, tls: false);
        if (_enableHttpsBlock) Listen(443, tls: true);
    }

    void Listen(int port, bool tls)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException e)
        {
            // Another program holds the port: the hosts/DNS block still works, only without a page.
            GuardianLog.Write($"block page: cannot bind 127.0.0.1:{port}: {e.Message}");
            return;
        }
        _listeners.Add(listener);
        _loops.Add(AcceptLoopAsync(listener, tls));
        GuardianLog.Write($"block page serving on 127.0.0.1:{port}");
    }

    async Task AcceptLoopAsync(TcpListener listener, bool tls)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            _ = ServeAsync(client, tls);
        }
    }

    async Task ServeAsync(TcpClient client, bool tls)
    {
        using var _ = client;
        try
        {
            Stream stream = client.GetStream();
            if (tls)
            {
                var ssl = new SslStream(stream);
                stream = ssl;
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    // No SNI means the browser went by address.
                    ServerCertificateSelectionCallback = (_, host) =>
                        _certs.GetOrAdd(string.IsNullOrEmpty(host) ? "127.0.0.1" : host, CertificateAuthority.IssueFor),
                }, _stop.Token);
            }
            await using var __ = stream;
            await ReadHeadAsync(stream, _stop.Token);
            await stream.WriteAsync(Response(), _stop.Token);
        }
        catch (Exception) { } // a client that hangs up or fails the handshake is no error of ours
    }

    /// <summary>Reads until the blank line that ends the request head; the body, if any, is ignored.</summary>
    static async Task ReadHeadAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var seen = new StringBuilder();
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            seen.Append(Encoding.ASCII.GetString(buffer, 0, n));
            if (seen.ToString().Contains("\r\n\r\n")) return;
        }
    }

    /// <summary>The page is read per request, so a page deployed after the start is served too.</summary>
    static byte[] Response()
    {
        byte[] body;
        string status = "200 OK";
        try { body = File.ReadAllBytes(GuardianPaths.BlockPageHtml); }
        catch { body = Encoding.UTF8.GetBytes("Blocked by Guardian."); status = "404 Not Found"; }
        var head = $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
                   "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        return Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        foreach (var l in _listeners) l.Stop();
        await Task.WhenAll(_loops);
        _stop.Dispose();
        foreach (var c in _certs.Values) c.Dispose();
    }
}
