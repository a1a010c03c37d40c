using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace Guardian.Core;

/// <summary>Describes an executable as a blocked-app rule: its name, full path and signer.</summary>
public static class AppIdentity
{
    public static BlockedApp FromExecutable(string path)
    {
        var full = Path.GetFullPath(path);
        string? name = null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(full);
            name = !string.IsNullOrWhiteSpace(info.FileDescription) ? info.FileDescription : info.ProductName;
        }
        catch { }
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(full);
        return new BlockedApp { Name = name.Trim(), Path = full, Publisher = Signer(full) };
    }

    /// <summary>The Authenticode signer's name; null when unsigned or where signatures cannot be read.</summary>
    private static string? Signer(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var name = cert.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch { return null; }
    }
}
