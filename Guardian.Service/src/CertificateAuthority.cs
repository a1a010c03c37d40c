using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Guardian.Service;

/// <summary>
/// A machine-local CA, so the HTTPS block page opens without a certificate warning: its key and
/// certificate are made once in CaDir and trusted in the machine's Root store; the block page
/// server gets a certificate per host name signed by it.
/// </summary>
public static class CertificateAuthority
{
    const string Subject = "CN=Guardian Local Block Page CA";
    static readonly object Gate = new();

    /// <summary>Makes the CA when there is none and adds it to LocalMachine\Root. Logs, never throws.</summary>
    public static void EnsureTrust()
    {
        try
        {
            using var ca = LoadOrCreate();
            if (!OperatingSystem.IsWindows()) return;
            // The store holds only the public certificate; Add is a no-op when it is there already.
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            using var pub = X509CertificateLoader.LoadCertificate(ca.RawData);
            store.Add(pub);
        }
        catch (Exception e) { GuardianLog.Write("CA trust failed: " + e.Message); }
    }

    /// <summary>Takes every certificate of ours out of LocalMachine\Root (a CA made again after a
    /// lost file would otherwise stay behind).</summary>
    public static void RemoveTrust()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (var cert in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Subject, validOnly: false))
                store.Remove(cert);
        }
        catch (Exception e) { GuardianLog.Write("CA trust removal failed: " + e.Message); }
    }

    /// <summary>A server certificate with its private key for one host name (or IP address), signed by the CA.</summary>
    public static X509Certificate2 IssueFor(string host)
    {
        using var ca = LoadOrCreate();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip);
        else san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));

        var now = DateTimeOffset.UtcNow;
        // Browsers refuse server certificates valid for more than about a year.
        var notAfter = now.AddDays(365) < ca.NotAfter ? now.AddDays(365) : new DateTimeOffset(ca.NotAfter);
        using var cert = req.Create(ca, now.AddDays(-1), notAfter, RandomNumberGenerator.GetBytes(16));
        using var withKey = cert.CopyWithPrivateKey(key);
        // Through PKCS#12 so the key is not ephemeral: Windows' TLS (SChannel) cannot use one.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>The CA with its key from CaDir; made there (both PEM files) when either is missing.</summary>
    static X509Certificate2 LoadOrCreate()
    {
        lock (Gate)
        {
            if (!File.Exists(GuardianPaths.CaCert) || !File.Exists(GuardianPaths.CaKey))
            {
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var req = new CertificateRequest(Subject, key, HashAlgorithmName.SHA256);
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));

                Directory.CreateDirectory(GuardianPaths.CaDir);
                File.WriteAllText(GuardianPaths.CaKey, key.ExportPkcs8PrivateKeyPem());
                File.WriteAllText(GuardianPaths.CaCert, made.ExportCertificatePem());
                GuardianLog.Write("block page CA created");
            }
            return X509Certificate2.CreateFromPemFile(GuardianPaths.CaCert, GuardianPaths.CaKey);
        }
    }
}
