/*
 * Tests the block page server by sending raw HTTP and TLS requests to loopback ports 80 and 443.
 * Each reply must end with the page file as it stands at that moment, and HTTPS certificates must
 * name the host and chain to the CA under CaDir. BlockPageTests points GUARDIAN_STATE_DIR at a new
 * temporary folder in its constructor and restores it in Dispose, so every GuardianPaths file
 * lands there. BlockPageServiceTests instead reads the page that the shared service fixture
 * deploys.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Guardian.Service;
using Xunit;

namespace Guardian.Tests;

/// <summary>The block page server and its CA, in this process with the state in a temporary folder.
/// Not in the "service" collection: that service binds port 80 itself while its collection runs.</summary>
public sealed class BlockPageTests : IDisposable
{
    /// <summary>
    /// The old value is saved so Dispose can restore it; restoring null removes the variable again.
    /// </summary>
    readonly string? _oldStateDir = Environment.GetEnvironmentVariable("GUARDIAN_STATE_DIR");
    readonly string _dir = Path.Combine(Path.GetTempPath(), "guardian-web-" + Guid.NewGuid().ToString("N")[..8]);

    public BlockPageTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("GUARDIAN_STATE_DIR", _dir);
        // The page must exist before a server starts, since the first request expects this text as
        // its body.
        File.WriteAllText(GuardianPaths.BlockPageHtml, "<p>page one</p>");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GUARDIAN_STATE_DIR", _oldStateDir);
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    [Fact]
    public async Task EveryHttpRequestGetsThePageDeployedAtThatMoment()
    {
        await using var server = new BlockPageServer(enableHttpsBlock: false);
        server.Start();

        var first = await Http.GetAsync(80, "blocked.example", "/");
        Assert.StartsWith("HTTP/1.1 200", first);
        Assert.Contains("text/html", first);
        Assert.EndsWith("<p>page one</p>", first);

        // The page is rewritten while the same server keeps running, so the test fails if the page
        // is read once and cached.
        File.WriteAllText(GuardianPaths.BlockPageHtml, "<p>page two</p>");
        Assert.EndsWith("<p>page two</p>", await Http.GetAsync(80, "other.example", "/deep/path?q=1"));
        // Without the HTTPS option nothing listens on 443.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, 443));
    }

    [Theory]
    [InlineData("blocked.example")]  // SNI names the host
    [InlineData("127.0.0.1")]        // no SNI: the browser went by address
    public async Task HttpsAnswersWithACertificateForTheHostSignedByTheCa(string host)
    {
        await using var server = new BlockPageServer(enableHttpsBlock: true);
        server.Start();

        var reply = await Http.GetAsync(443, host, "/", tls: true);
        Assert.StartsWith("HTTP/1.1 200", reply);
        Assert.EndsWith("<p>page one</p>", reply);
    }

    [Fact]
    public async Task ABusyPortIsLoggedAndSkipped()
    {
        // Holding loopback port 80 first leaves the server only 443. The test expects a log line
        // rather than an exception, and a working 443.
        var squatter = new TcpListener(IPAddress.Loopback, 80);
        squatter.Start();
        try
        {
            await using var server = new BlockPageServer(enableHttpsBlock: true);
            server.Start();
            Assert.Contains("cannot bind 127.0.0.1:80", File.ReadAllText(GuardianPaths.Log));
            Assert.StartsWith("HTTP/1.1 200", await Http.GetAsync(443, "blocked.example", "/", tls: true));
        }
        finally { squatter.Stop(); }
    }

    [Fact]
    public void EnsureTrustMakesTheCaOnceAndKeepsIt()
    {
        CertificateAuthority.EnsureTrust();
        var pem = File.ReadAllText(GuardianPaths.CaCert);
        var key = File.ReadAllText(GuardianPaths.CaKey);
        using var ca = X509Certificate2.CreateFromPem(pem);
        // Single also fails the test if the basic constraints extension is missing or repeated.
        Assert.True(ca.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);

        // A second call must leave both PEM files byte for byte as they were.
        CertificateAuthority.EnsureTrust();
        Assert.Equal(pem, File.ReadAllText(GuardianPaths.CaCert));
        Assert.Equal(key, File.ReadAllText(GuardianPaths.CaKey));
    }
}

[Collection("service")]
public sealed class BlockPageServiceTests(ServiceFixture fx)
{
    [Fact]
    public async Task AfterInstallLoopbackPort80AnswersTheDeployedBlockPage()
    {
        await fx.InstallFreshAsync();
        var page = File.ReadAllText(GuardianPaths.BlockPageHtml);
        Assert.Contains("blocked", page);

        var reply = await Http.GetAsync(80, "blocked.example", "/");
        Assert.StartsWith("HTTP/1.1 200", reply);
        Assert.EndsWith(page, reply);
    }
}

static class Http
{
    /// <summary>A raw GET to 127.0.0.1:port with the given Host (and SNI over TLS); the whole reply as text.
    /// Over TLS the certificate must name the host and chain to the CA in CaDir.</summary>
    public static async Task<string> GetAsync(int port, string host, string path, bool tls = false)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        Stream stream = tcp.GetStream();
        if (tls)
        {
            var ssl = new SslStream(stream, false, (_, cert, _, errors) => ChainsToOurCa(cert, errors));
            await ssl.AuthenticateAsClientAsync(host);
            stream = ssl;
        }
        // No Connection: close header is sent, so ReadToEnd returns only when the server closes
        // the connection. A server that keeps it open makes the ten-second WaitAsync throw.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: {host}\r\n\r\n"));
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    static bool ChainsToOurCa(X509Certificate? cert, SslPolicyErrors errors)
    {
        // Only a name mismatch is rejected outright. An untrusted-root error from the default
        // check is ignored, because the chain built below decides trust.
        if (cert is null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) return false;
        using var chain = new X509Chain();
        // CustomRootTrust accepts only chains that end at the CA read from CaCert, not at the
        // machine's store. Revocation is not checked.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(GuardianPaths.CaCert)));
        return chain.Build(new X509Certificate2(cert));
    }
}
