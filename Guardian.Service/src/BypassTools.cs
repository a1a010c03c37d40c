using Guardian.Core;

namespace Guardian.Service;

/// <summary>Well-known tools for getting around a filter (anonymizers, proxies, free VPNs); always blocked.</summary>
public static class BypassTools
{
    public static readonly IReadOnlyList<string> Domains = new[]
    {
        "torproject.org", "psiphon.ca", "psiphon3.com", "ultrasurf.us", "hotspotshield.com",
        "windscribe.com", "proxysite.com", "croxyproxy.com", "hide.me", "hidemyass.com",
    };

    // A path without a folder matches that executable's file name wherever it is installed.
    public static readonly IReadOnlyList<BlockedApp> Apps = new[]
    {
        new BlockedApp { Name = "Tor", Path = "tor.exe" },
        new BlockedApp { Name = "Psiphon", Path = "psiphon3.exe" },
        new BlockedApp { Name = "Windscribe", Path = "Windscribe.exe" },
    };
}
