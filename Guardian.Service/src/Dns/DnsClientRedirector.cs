using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Guardian.Core;
using Microsoft.Win32;

namespace Guardian.Service.Dns;

/// <summary>
/// Points Windows DNS at the loopback filter while it runs, and puts every adapter back exactly as
/// it found it when it exits.
///
/// This is the point of making the machine safe: the user's DNS setting is never the access
/// control, the filter is. Remove the filter and their own configuration is already back in place.
/// </summary>
public static class DnsClientRedirector
{
    const string V4Key = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    const string V6Key = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\";

    /// <summary>
    /// The DNS servers any adapter handing out DNS is using at the moment, minus our own loopback.
    ///
    /// Read fresh on every call. While the machine is protected the adapter still holds our loopback
    /// entry, so this falls back to what was saved the first time.
    ///
    /// If we forwarded to our own loopback instead we would answer ourselves and loop. The loopback
    /// entry is the problem we removed from the list, not the remedy.
    /// </summary>
    public static List<IPAddress> LiveUpstreams()
    {
        // Adapter ids are compared ignoring case, so a saved id still matches however the system
        // spells it today.
        var saved = LoadOriginals().ToDictionary(o => o.Id, StringComparer.OrdinalIgnoreCase);
        var found = new List<string>();

        // Adapters with a real default gateway come first, so their servers head the list and the
        // forwarder tries them first.
        foreach (var nic in EligibleNics().OrderByDescending(HasGateway))
        {
            // Loopback entries are the filter itself. Keeping them would make the filter forward
            // queries to itself.
            var live = nic.GetIPProperties().DnsAddresses.Where(a => !DnsOriginals.IsOurs(a)).ToList();
            if (live.Count > 0)
            {
                // Add skips duplicates, so two adapters on the same network give each server once,
                // in the order first seen.
                foreach (var a in live) Add(found, a.ToString());
                continue;
            }

            // Nothing real here right now. Use what this adapter had before we touched it.
            if (saved.TryGetValue(nic.Id, out var before) && !before.WasAutomatic)
            {
                // These are the hand-set servers recorded before redirecting, IPv4 first and then
                // IPv6.
                foreach (var a in before.V4.Concat(before.V6)) Add(found, a);
                continue;
            }

            // Handed out by DHCP. Read it back out.
            foreach (var a in DnsOriginals.Servers(ReadReg(V4Key + nic.Id, "DhcpNameServer"))) Add(found, a);
            foreach (var a in DnsOriginals.Servers(ReadReg(V6Key + nic.Id, "DhcpNameServer"))) Add(found, a);
        }

        // Every entry is address text, either from an address or from the saved file or the
        // registry. Parse throws on anything that is not an address.
        return found.Select(IPAddress.Parse).ToList();
    }

    /// <summary>What the machine was using when the filter first started.</summary>
    public static List<IPAddress> CaptureUpstreams() => LiveUpstreams();

    /// <summary>
    /// Points every adapter at the filter, and remembers what each one had.
    ///
    /// Safe to call repeatedly. An adapter already pointing at loopback is left as it is, and its
    /// remembered settings are not overwritten with ours.
    ///
    /// Returns the names of adapters that had been remembered before and were pointed at the filter
    /// again.
    /// </summary>
    public static List<string> EnsureRedirected()
    {
        var originals = LoadOriginals();
        var saved = originals.ToDictionary(o => o.Id, StringComparer.OrdinalIgnoreCase);
        var touched = new List<string>();
        var added = false;

        foreach (var nic in EligibleNics())
        {
            var live = nic.GetIPProperties().DnsAddresses;
            // Every entry is already loopback, so this adapter already points at the filter.
            // Skipping it keeps its remembered settings from being replaced with loopback. An
            // adapter with no DNS entries is still redirected.
            if (live.Count > 0 && live.All(IPAddress.IsLoopback)) continue;

            if (saved.ContainsKey(nic.Id))
            {
                touched.Add(nic.Name);
            }
            else
            {
                // NameServer holds only hand-set servers. An empty value means DHCP supplied them,
                // and Restore turns that back into dhcp.
                var before = new DnsOriginal(
                    nic.Id,
                    nic.Name,
                    DnsOriginals.Servers(ReadReg(V4Key + nic.Id, "NameServer")),
                    DnsOriginals.Servers(ReadReg(V6Key + nic.Id, "NameServer")));
                originals.Add(before);
                saved[nic.Id] = before;
                added = true;
            }

            // Save before touching, so a crash between the two cannot leave the machine changed and
            // unremembered.
            if (added) SaveOriginals(originals);

            // validate=no skips netsh's check of the new server.
            Netsh("interface", "ipv4", "set", "dnsservers", $"name={nic.Name}", "static", "127.0.0.1", "primary", "validate=no");
            // Only adapters that support IPv6 get ::1, so netsh is not asked to set a family the
            // adapter lacks.
            if (nic.Supports(NetworkInterfaceComponent.IPv6))
                Netsh("interface", "ipv6", "set", "dnsservers", $"name={nic.Name}", "static", "::1", "primary", "validate=no");

            GuardianLog.Write($"DNS pointed at the website filter on '{nic.Name}'");
        }

        // Flushing drops answers cached from the old servers, so lookups go through the filter
        // straight away.
        if (added || touched.Count > 0) FlushDns();
        return touched;
    }

    /// <summary>True while at least one adapter is pointing at the filter.</summary>
    public static bool AnyRedirected() =>
        EligibleNics().Any(n =>
        {
            var dns = n.GetIPProperties().DnsAddresses;
            return dns is { Count: > 0 } && dns.All(IPAddress.IsLoopback);
        });

    /// <summary>Puts every adapter back to what it was, and forgets the remembered settings.</summary>
    public static void Restore()
    {
        var originals = LoadOriginals();

        // A file written by an older build has no per nic detail, so fall back to just the names.
        // Being automatic is what the old behaviour did, which is no worse.
        if (originals.Count == 0 && File.Exists(GuardianPaths.RedirectedNics))
        {
            // These entries get an empty id, so Restore uses the saved name. Their lists are
            // empty, so both families go back to dhcp.
            foreach (var name in SafeLines(GuardianPaths.RedirectedNics))
                originals.Add(new DnsOriginal(string.Empty, name, Array.Empty<string>(), Array.Empty<string>()));
        }

        var all = NetworkInterface.GetAllNetworkInterfaces();
        var restored = true;

        foreach (var o in originals)
        {
            // Match by id first, because an adapter can be renamed while its id stays the same.
            var nic = all.FirstOrDefault(n => string.Equals(n.Id, o.Id, StringComparison.OrdinalIgnoreCase));
            var name = nic?.Name ?? o.Name;

            // Both families are tried even when the first fails. An adapter without IPv6 was never
            // pointed at ::1, so netsh failing on that family there loses nothing.
            var v4 = SetServers("ipv4", name, o.V4);
            var v6 = SetServers("ipv6", name, o.V6) || nic?.Supports(NetworkInterfaceComponent.IPv6) == false;
            if (!(v4 && v6))
            {
                restored = false;
                GuardianLog.Write($"DNS restore on '{name}' failed; its settings stay remembered");
                continue;
            }

            GuardianLog.Write($"DNS restored on '{name}' ({(o.WasAutomatic ? "automatic" : "set by hand: " + string.Join(", ", o.V4.Concat(o.V6)))})");
        }

        // The remembered settings are deleted only after every adapter has been set back; a
        // failed netsh keeps them for the next try.
        if (restored)
        {
            TryDelete(GuardianPaths.DnsOriginal);
            TryDelete(GuardianPaths.RedirectedNics);
        }
        FlushDns();
    }

    /// <summary>dhcp when that is what it was, otherwise put back what it had.</summary>
    static bool SetServers(string family, string name, IReadOnlyList<string> servers)
    {
        // An empty list means the adapter got its DNS servers automatically.
        if (servers.Count == 0)
        {
            return Netsh("interface", family, "set", "dnsservers", $"name={name}", "dhcp");
        }

        var ok = Netsh("interface", family, "set", "dnsservers", $"name={name}", "static", servers[0], "primary", "validate=no");
        // netsh indexes start at 1, and the primary is index 1. So servers[1] goes in at index 2,
        // servers[2] at index 3, and so on.
        for (var i = 1; i < servers.Count; i++)
            ok &= Netsh("interface", family, "add", "dnsservers", $"name={name}", servers[i], $"index={i + 1}", "validate=no");
        return ok;
    }

    static IEnumerable<NetworkInterface> EligibleNics() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n =>
            n.OperationalStatus == OperationalStatus.Up &&
            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

    static bool HasGateway(NetworkInterface n)
    {
        try { return n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)); }
        catch { return false; }
    }

    static void Add(List<string> list, string s) { if (!list.Contains(s)) list.Add(s); }

    /// <summary>A registry value, which may be a string or a list of strings.</summary>
    static string? ReadReg(string path, string value)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(path);
            // A multi-string value arrives as string[] and is joined with commas. Any other type
            // counts as absent.
            return k?.GetValue(value) switch
            {
                string s => s,
                string[] list => string.Join(",", list),
                _ => null
            };
        }
        catch { return null; }
    }

    static List<DnsOriginal> LoadOriginals()
    {
        // A missing or unreadable file is treated as nothing remembered.
        try { return File.Exists(GuardianPaths.DnsOriginal) ? DnsOriginals.Parse(File.ReadAllText(GuardianPaths.DnsOriginal)) : new(); }
        catch { return new(); }
    }

    static void SaveOriginals(IEnumerable<DnsOriginal> items)
    {
        try { File.WriteAllText(GuardianPaths.DnsOriginal, DnsOriginals.Format(items)); }
        catch (Exception ex) { GuardianLog.Write($"saving original DNS settings failed: {ex.Message}"); }
    }

    static IEnumerable<string> SafeLines(string path)
    {
        try { return File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    static void FlushDns()
    {
        try
        {
            var psi = new ProcessStartInfo("ipconfig", "/flushdns") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            // The wait is capped at 10 seconds, so a stuck ipconfig cannot hold up start or stop
            // for longer.
            p?.WaitForExit(10000);
        }
        catch { }
    }

    /// <summary>True when netsh ran and exited with 0.</summary>
    static bool Netsh(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Output is read before waiting, so netsh cannot stall on a full output pipe while we
            // wait for it.
            p?.StandardOutput.ReadToEnd();
            return p is not null && p.WaitForExit(15000) && p.ExitCode == 0;
        }
        catch (Exception ex) { GuardianLog.Write($"netsh dns failed: {ex.Message}"); return false; }
    }
}
