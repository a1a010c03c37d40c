using System.Diagnostics;
using System.Net;
using System.Text;
using Guardian.Core;
using Guardian.Service.Dns;

namespace Guardian.Service;

public sealed class EnforcementEngine
{
    const string HostsStartMarker = "# === GUARDIAN START - managed by app.bradeno.guardian, do not edit ===";
    const string HostsEndMarker = "# === GUARDIAN END ===";

    private readonly DnsProxyServer? _dns;
    private readonly AppBlocker? _apps;
    private int _dnsFails;
    public static volatile bool PausedNow;
    private long _pauseLogged;
    private readonly object _gate = new();

    public EnforcementEngine(DnsProxyServer? dnsProxy = null, AppBlocker? appBlocker = null)
    {
        _dns = dnsProxy;
        _apps = appBlocker;
    }

    public bool Apply()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(GuardianPaths.StateDir);
            var config = GuardianConfig.Load();

            // The pause check comes first, before any branch below does its work.
            bool pausedNow = CheckPause();
            PausedNow = pausedNow;

            bool changed = false;

            changed |= BuildMaster();
            changed |= BuildBlockedApps();

            var content      = ReadLinesNormalized(GuardianPaths.MasterList).ToList();
            var exceptions   = ReadLinesNormalized(GuardianPaths.Exceptions).ToList();

            bool aiOn = AiAgentsOn();
            if (aiOn)
            {
                content.AddRange(AiAgents.Domains);
            }
            // Known bypass tools are always blocked.
            content.AddRange(BypassTools.Domains);

            var adListOn = AdBlockEnabled();
            var adList = adListOn ? ReadLinesNormalized(GuardianPaths.AdList) : Enumerable.Empty<string>();
            var layers  = BlocklistMath.ComputeLayers(content, exceptions, adList, adListOn);
            var custom   = layers.CustomContent;
            var customFw = layers.CustomFirewall;

            IReadOnlyList<SafeSearchEntry> safeSearch = pausedNow
                ? Array.Empty<SafeSearchEntry>()
                : LoadSafeSearch(config);

            if (pausedNow)
            {
                // Paused: nothing is blocked.
                custom = new List<string>();
                customFw = new List<string>();
            }
            _dns?.UpdateBlockList(custom, customFw, exceptions);
            _dns?.UpdateSafeSearch(safeSearch);
            if (_dns is not null) _dns.Paused = pausedNow;

            // A remote mode setting overrides the configured one. In dns mode the hosts block is
            // cleared only while the filter is on; until it first comes on, or after it falls
            // back, the hosts block stays.
            var mode = EffectiveMode(config);
            var filterState = ApplyDnsFilter(mode, config);
            if (mode == EngineMode.Hosts || filterState != "on")
            {
                changed |= ApplyHosts(custom, mode == EngineMode.Hosts ? customFw : Array.Empty<string>(), safeSearch);
            }
            else
            {
                changed |= ClearHostsManagedBlock();
            }

            // DoH browsers bypass DNS entirely: switch off in-browser secure DNS (forced via policy),
            // and firewall the encrypted-DNS servers as a backstop.
            BrowserPolicyManager.ApplyDohOff();
            BrowserPolicyManager.ApplyExtensionForceInstall(config.ExtensionChromiumId, config.ExtensionUpdateUrl);
            if (pausedNow) FirewallManager.RemoveIfApplied();
            else FirewallManager.EnsureFromStateFile(OwnResolvers(config));
            if (config.EnableHttpsBlockPage)
                CertificateAuthority.EnsureTrust();   // makes the HTTPS block page warning-free per machine

            if (changed) FlushDns();
            ReassertLocks();
            return changed;
        }
    }

    public static EngineMode EffectiveMode(GuardianConfig config)
    {
        return SafeRead(GuardianPaths.EngineModeRemote).Trim() switch
        {
            "dns" => EngineMode.Dns,
            "hosts" => EngineMode.Hosts,
            _ => config.Mode,
        };
    }

    private string ApplyDnsFilter(EngineMode mode, GuardianConfig config)
    {
        var wanted = mode == EngineMode.Dns ? "dns" : "hosts";
        if (SafeRead(GuardianPaths.EngineModeNow).Trim() != wanted)
        {
            WriteFileWithRetry(GuardianPaths.EngineModeNow, wanted + "\n");
            GuardianLog.Write("website blocking mode: " + wanted);
        }

        var state = SafeRead(GuardianPaths.DnsFilterState).Trim();
        if (state.Length == 0) state = "off";

        if (_dns is not null)
        {
            var upstreams = DnsClientRedirector.LiveUpstreams();
            if (upstreams.Count == 0)
            {
                upstreams = config.UpstreamDns
                    .Select(x => IPAddress.TryParse(x, out var parsed) ? parsed : null)
                    .Where(ip => ip is not null)
                    .Select(ip => ip!)
                    .ToList();
            }
            _dns.UpdateUpstreams(upstreams);
        }

        if (mode != EngineMode.Dns || _dns is null)
        {
            if (state != "off" || DnsClientRedirector.AnyRedirected())
            {
                DnsClientRedirector.Restore();
                SetFilterState("off");
                GuardianLog.Write("website filter: off (hosts mode); DNS restored");
            }
            return "off";
        }

        bool healthy = _dns.IsRunning && DnsProxyServer.HealthCheckAsync().GetAwaiter().GetResult();
        if (healthy)
        {
            _dnsFails = 0;
            if (_dns.Upstreams.Count == 0 && state != "on") return state;

            foreach (var adapter in DnsClientRedirector.EnsureRedirected())
            {
                Notifier.NotifyTamperThrottled("dns-reverted",
                    $"The DNS setting on \"{adapter}\" was changed away from Guardian's website filter. Guardian pointed it back.");
            }
            if (state != "on")
            {
                SetFilterState("on");
                GuardianLog.Write("website filter: on");
                if (state == "fallback")
                    Notifier.Notify("dns-filter-recovered", "Guardian's website filter is working again.");
            }
            return "on";
        }

        _dnsFails++;
        if (_dnsFails >= 3 && state == "on")
        {
            DnsClientRedirector.Restore();
            SetFilterState("fallback");
            GuardianLog.Write("website filter: not answering; fell back to the network's DNS (hosts file blocking)");
            Notifier.NotifyThrottled("dns-fallback", "dns-filter-fallback",
                "Guardian's website filter stopped answering, so this computer is using its normal DNS for now. Websites are still blocked by Guardian's backup method.");
            return "fallback";
        }
        return state;
    }

    private static void SetFilterState(string state)
    {
        WriteFileWithRetry(GuardianPaths.DnsFilterState, state + "\n");
    }

    private static IEnumerable<string> OwnResolvers(GuardianConfig config)
    {
        return DnsClientRedirector.LiveUpstreams()
            .Select(ip => ip.ToString())
            .Concat(config.UpstreamDns)
            .Distinct();
    }

    private bool CheckPause()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var pause = PauseWindow.Parse(SafeRead(GuardianPaths.PausedUntil));
        if (pause is null) return false;

        if (pause.HasEnded(now))
        {
            try
            {
                AclManager.Unlock(GuardianPaths.PausedUntil);
                File.Delete(GuardianPaths.PausedUntil);
            }
            catch { }
            GuardianLog.Write("pause ended; protection reasserted");
            Notifier.Notify("protection-resumed", "The pause ended and protection is active again.");
            return false;
        }

        if (!pause.IsRunning(now)) return false;

        if (now - _pauseLogged > 3600)
        {
            _pauseLogged = now;
            GuardianLog.Write($"paused by guardian until {DateTimeOffset.FromUnixTimeSeconds(pause.End):u}");
        }
        return true;
    }

    private static bool AiAgentsOn() => SafeRead(GuardianPaths.AiAgentsState).Trim() == "on";

    private bool BuildMaster()
    {
        var master = ReadLinesNormalized(GuardianPaths.MasterList).ToHashSet(StringComparer.Ordinal);
        var additions = ReadLinesNormalized(GuardianPaths.Additions).ToList();
        var curated = ReadLinesNormalized(GuardianPaths.CuratedList);
        var exceptions = ReadLinesNormalized(GuardianPaths.Exceptions);
        var userAdded = RecordUserAdditions(additions);
        var retracted = ReadLinesNormalized(GuardianPaths.Retracted).ToList();

        var next = BlocklistMath.BuildMaster(master, additions, curated, exceptions, retracted, userAdded);
        var text = string.Join("\n", next) + (next.Count > 0 ? "\n" : "");
        if (text == SafeRead(GuardianPaths.MasterList)) return false;

        var kept = new HashSet<string>(next, StringComparer.Ordinal);
        foreach (var domain in retracted)
        {
            if (!kept.Contains(domain) && master.Contains(domain) && !userAdded.Contains(domain))
                GuardianLog.Write("retracted by Guardian (wrongly blocked): " + domain);
        }
        WriteLocked(GuardianPaths.MasterList, text, true);
        GuardianLog.Write($"master updated: {next.Count} domains");
        return true;
    }

    private static HashSet<string> RecordUserAdditions(IEnumerable<string> additions)
    {
        var all = new SortedSet<string>(ReadLinesNormalized(GuardianPaths.UserAdded), StringComparer.Ordinal);
        int before = all.Count;
        foreach (var domain in additions) all.Add(domain);

        if (all.Count != before || !File.Exists(GuardianPaths.UserAdded))
            WriteLocked(GuardianPaths.UserAdded, string.Join("\n", all) + (all.Count > 0 ? "\n" : ""), true);

        return new HashSet<string>(all, StringComparer.Ordinal);
    }

    private bool BuildBlockedApps()
    {
        var enforced = ReadBlockedAppRules(GuardianPaths.BlockedAppsEnforced);
        var additions = ReadBlockedAppRules(GuardianPaths.BlockedAppsAdditions);
        var appExceptions = ReadBlockedAppRules(GuardianPaths.AppExceptions);

        var next = AppBlockMath.BuildEnforced(enforced, additions, appExceptions);
        var text = string.Join("\n", next.Select(AppBlockMath.FormatLine)) + (next.Count > 0 ? "\n" : "");

        var excKeys = appExceptions.Select(AppBlockMath.KeyOf).ToHashSet(StringComparer.Ordinal);
        IEnumerable<BlockedApp> rules = next.Concat(BypassTools.Apps.Where(app => !excKeys.Contains(AppBlockMath.KeyOf(app))));
        if (AiAgentsOn())
            rules = rules.Concat(AiAgents.Apps);
        _apps?.UpdateRules(PausedNow ? new List<BlockedApp>() : rules.ToList());

        if (text == SafeRead(GuardianPaths.BlockedAppsEnforced)) return false;

        WriteLocked(GuardianPaths.BlockedAppsEnforced, text, true);
        GuardianLog.Write($"blocked-apps updated: {next.Count} apps");
        return true;
    }

    public static List<BlockedApp> ReadBlockedAppRules(string path)
        => AppBlockMath.ParseLines(SafeReadLines(path)).ToList();

    private static bool AdBlockEnabled()
        => File.Exists(GuardianPaths.AdBlockState) && SafeRead(GuardianPaths.AdBlockState).Trim() == "on";

    private static IReadOnlyList<SafeSearchEntry> LoadSafeSearch(GuardianConfig config)
    {
        if (!config.SafeSearch || !File.Exists(GuardianPaths.SafeSearchMap))
            return Array.Empty<SafeSearchEntry>();

        var text = SafeRead(GuardianPaths.SafeSearchMap);
        if (config.YouTubeRestricted && File.Exists(GuardianPaths.YouTubeMap))
            text = text + "\n" + SafeRead(GuardianPaths.YouTubeMap);
        return SafeSearchMap.Parse(text);
    }

    private bool ApplyHosts(IReadOnlyList<string> content, IReadOnlyList<string> ads, IReadOnlyList<SafeSearchEntry> safeSearch)
    {
        var sb = new StringBuilder();
        foreach (var line in PreservedHostsLines())
            sb.Append(line).Append("\r\n");

        sb.Append(HostsStartMarker).Append("\r\n");
        foreach (var domain in content)
        {
            sb.Append("127.0.0.1 ").Append(domain).Append("\r\n");
            sb.Append("127.0.0.1 www.").Append(domain).Append("\r\n");
        }
        foreach (var domain in ads)
        {
            sb.Append("0.0.0.0 ").Append(domain).Append("\r\n");
            sb.Append("0.0.0.0 www.").Append(domain).Append("\r\n");
        }
        foreach (var entry in safeSearch)
        {
            if (entry.V4 != null) sb.Append(entry.V4).Append(' ').Append(entry.Host).Append("\r\n");
            if (entry.V6 != null) sb.Append(entry.V6).Append(' ').Append(entry.Host).Append("\r\n");
        }
        sb.Append(HostsEndMarker).Append("\r\n");

        var text = sb.ToString();
        if (text == SafeRead(GuardianPaths.HostsFile)) return false;

        WriteLocked(GuardianPaths.HostsFile, text, false);
        GuardianLog.Write("hosts reapplied");
        return true;
    }

    private bool ClearHostsManagedBlock()
    {
        if (!SafeRead(GuardianPaths.HostsFile).Contains(HostsStartMarker)) return false;

        var text = string.Join("\r\n", PreservedHostsLines()) + "\r\n";
        WriteLocked(GuardianPaths.HostsFile, text, false);
        GuardianLog.Write("hosts managed block removed (DNS-proxy mode)");
        return true;
    }

    private static List<string> PreservedHostsLines()
    {
        var kept = new List<string>();
        bool inside = false;
        foreach (var line in SafeReadLines(GuardianPaths.HostsFile))
        {
            if (line == HostsStartMarker) inside = true;
            else if (line == HostsEndMarker) inside = false;
            else if (!inside) kept.Add(line);
        }
        return kept;
    }

    private static void FlushDns()
    {
        try
        {
            var psi = new ProcessStartInfo("ipconfig", "/flushdns") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            p?.WaitForExit(10000);
        }
        catch (Exception ex) { GuardianLog.Write("flushdns failed: " + ex.Message); }
    }

    private static void ReassertLocks()
    {
        string[] paths =
        {
            GuardianPaths.MasterList, GuardianPaths.CuratedList, GuardianPaths.AdList, GuardianPaths.Exceptions,
            GuardianPaths.PartnerHash, GuardianPaths.Config, GuardianPaths.DohResolvers, GuardianPaths.SafeSearchMap,
            GuardianPaths.BlockPageHtml, GuardianPaths.UnlockRequest, GuardianPaths.BlockedAppsEnforced, GuardianPaths.AppExceptions,
            GuardianPaths.CaCert, GuardianPaths.CaKey, GuardianPaths.AiAgentsState, GuardianPaths.EngineModeRemote,
            GuardianPaths.PartnerPending, GuardianPaths.PartnerLocalOk, GuardianPaths.PausedUntil, GuardianPaths.RemovalActed,
        };
        foreach (var path in paths)
        {
            if (File.Exists(path)) AclManager.Lock(path);
        }
    }

    public static IEnumerable<string> ReadLinesNormalized(string path)
        => DomainNormalizer.NormalizeHostsLines(SafeReadLines(path));

    private static string SafeRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch { return ""; }
    }

    private static string[] SafeReadLines(string path)
    {
        try { return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    private static void WriteLocked(string path, string content, bool lockAfter = true)
    {
        WriteFileWithRetry(path, content);
        if (lockAfter) AclManager.Lock(path);
    }

    private static void WriteFileWithRetry(string path, string content, int attempts = 40, int delayMs = 250)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.WriteAllText(path, content);
                return;
            }
            catch (IOException) when (attempt < attempts) { Thread.Sleep(delayMs); }
            catch (UnauthorizedAccessException) when (attempt < attempts) { Thread.Sleep(delayMs); }
        }
    }
}
