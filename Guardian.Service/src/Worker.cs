using Guardian.Core;
using Guardian.Service.Dns;
using Guardian.Service.Ipc;
using System.Net;
using System.Net.Sockets;

namespace Guardian.Service;

/// <summary>
/// Keeps enforcement applied on an 8 s timer and on file-change events. It also hosts the block
/// page, DNS proxy, app blocker and pipe server, and alerts on unauthorized stops.
/// </summary>
public sealed class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly EnforcementEngine _engine;
    private readonly GateService _gate;
    private readonly PipeServer _pipe;
    private BlockPageServer? _blockServer;
    // Fail-open DNS 53 proxy.
    private readonly DnsProxyServer _dnsProxy = new();
    private readonly AppBlocker _appBlocker = new();
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(8);

    public Worker(ILogger<Worker> logger)
    {
        _logger = logger;
        _engine = new EnforcementEngine(_dnsProxy, _appBlocker);
        _gate = new GateService(_engine);
        _pipe = new PipeServer(_gate);
    }

    // Once per N 8-second ticks
    private const int SelfDefenseEveryTicks = 15;
    private const int HeartbeatEveryTicks = 225;
    private const int SettingsEveryTicks = 112;
    private int _tick;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Directory.CreateDirectory(GuardianPaths.StateDir);
        GuardianLog.Write("GuardianService starting");

        // Re-arm before the servers start, so protection is in place even if a later start step
        // fails.
        if (_gate.IsInstalled()) SelfDefense.EnsureArmed();

        // Start the local block-page server before first enforce so the browsers
        // install their layer-0 redirects; skip silently if it can't bind
        // (the hosts sinkhole remains the fallback).
        StartBlockServer();
        StartDnsProxy();
        _appBlocker.Start();
        SetupWatchers();

        // Runs alongside the loop and is not awaited. It stops through the same token.
        _ = _pipe.RunAsync(stoppingToken);

        using var timer = new PeriodicTimer(Interval);
        while (await SafeWaitAsync(timer, stoppingToken))
        {
            try
            {
                if (_gate.IsInstalled())
                {
                    _gate.RefreshRetractedIfDueAsync();             // fire-and-forget
                    _gate.RefreshListsIfDueAsync();                 // fire-and-forget; throttled internally
                    // Every other tick (16 s), and only while a password or key confirmation is
                    // outstanding.
                    if (_tick % 2 == 0 &&
                        (GateService.PasswordPending() || GateService.KeyConfirmOwed()))
                        _gate.PartnerPullAsync();                   // fire-and-forget
                    _gate.RemovalPullAsync();                       // fire-and-forget; throttled + marker-gated
                    // An Apply that fails is logged on its own, so the rest of the tick still runs.
                    try { _engine.Apply(); }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "watchdog apply failed");
                        GuardianLog.Write($"watchdog apply failed: {ex.Message}");
                    }
                    // 15 ticks is 120 s between re-arms.
                    if (_tick % SelfDefenseEveryTicks == 0)
                        SelfDefense.EnsureArmed();
                    // At 8 s a tick, a heartbeat goes out every 225 ticks (1800 s, 30 min). A tick
                    // that is a multiple of both 225 and 112, such as 25200 or 0, sends the
                    // heartbeat and skips the settings pull.
                    if (_tick % HeartbeatEveryTicks == 0)
                        Notifier.Heartbeat();
                    else if (_tick % SettingsEveryTicks == 0)
                        Task.Run(GuardianSettingsSync.PullNow);   // catch a help request's user_note flip
                    Notifier.FlushOutbox();                     // every tick — don't lag triggered alerts
                    // The counter only advances on installed ticks, so the first installed tick is
                    // tick 0 and runs self-defense and the heartbeat straight away.
                    _tick++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "watchdog apply failed");
                GuardianLog.Write($"watchdog apply failed: {ex.Message}");
            }
        }
        GuardianLog.Write("GuardianService stopping");
    }

    private void StartBlockServer()
    {
        try
        {
            // Load once: EnableHttpsBlockPage toggles the extra 127.0.0.1:443 listener.
            bool httpsBlock = GuardianConfig.Load().EnableHttpsBlockPage;
            _blockServer = new BlockPageServer(enableHttpsBlock: httpsBlock);
            _blockServer.Start();
        }
        catch (Exception ex)
        {
            GuardianLog.Write($"block server start failed: {ex.Message}");
        }
    }

    private void StartDnsProxy()
    {
        try
        {
            // Upstreams: use what's live now, falling back to the config's UpstreamDns.
            var cfg = GuardianConfig.Load();
            var upstreams = cfg.UpstreamDns
                .Select(s => IPAddress.TryParse(s, out var ip) ? ip : null)
                .Where(ip => ip != null).Select(ip => ip!).ToList();
            var live = DnsClientRedirector.LiveUpstreams();
            // A non-empty live list replaces the configured list entirely. It is not merged with
            // it. Config entries that fail to parse are dropped.
            if (live.Count > 0) upstreams = live;
            // An empty list still starts the proxy. Its behavior then depends on DnsProxyServer.
            _dnsProxy.Start(upstreams);
        }
        catch (Exception ex)
        {
            GuardianLog.Write($"dns proxy start failed: {ex.Message}");
        }
    }

    // ReadDirectoryChangesW change subscriptions on the files we enforce from,
    // so a delete/drift is caught in ~milliseconds (reverted before any resolver
    // re-query). The 8s loop remains the fallback if a watcher dies.
    private readonly List<FileSystemWatcher> _watchers = new();
    private DateTime _lastTriggered = DateTime.MinValue;

    private void SetupWatchers()
    {
        Watch(Path.GetDirectoryName(GuardianPaths.HostsFile)!, "hosts");
        Watch(GuardianPaths.StateDir, "blocklist.md");
        Watch(GuardianPaths.StateDir, "blocked-apps.txt");
        Watch(GuardianPaths.StateDir, "guardian.conf.json");
        Watch(GuardianPaths.StateDir, "adblock.state");
        Watch(GuardianPaths.StateDir, "ai-agents.state");
    }

    private void Watch(string dir, string filter)
    {
        try
        {
            // A missing directory is skipped with no retry. Only the 8 s loop covers those files.
            if (!Directory.Exists(dir)) return;
            var w = new FileSystemWatcher(dir, filter)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes
                             | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            FileSystemEventHandler h = (_, _) => OnWatchedChange();
            w.Changed += h; w.Created += h; w.Deleted += h;
            w.Renamed += (_, _) => OnWatchedChange();
            _watchers.Add(w);
        }
        catch (Exception ex)
        {
            GuardianLog.Write($"watch {dir}\\{filter} failed: {ex.Message}");
        }
    }

    // Debounce (editors fire several events per save) and re-apply.
    private void OnWatchedChange()
    {
        var now = DateTime.UtcNow;
        // The first event always passes, since _lastTriggered starts at MinValue. Watcher events
        // arrive on thread-pool threads, so two near-simultaneous events can both pass this check.
        if ((now - _lastTriggered).TotalMilliseconds < 250) return;
        _lastTriggered = now;
        // Uses the same installed gate as the timer loop, so changes before installation are
        // ignored.
        try { if (_gate.IsInstalled()) _engine.Apply(); }
        catch (Exception ex) { GuardianLog.Write($"watch-triggered apply failed: {ex.Message}"); }
    }

    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Cancellation returns false instead of throwing, which ends the loop and leads to the
        // stopping log line.
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unexpected stop while still locked = someone got past self-defense. Tell
        // them. GateService.Unlock sets AuthorizedUninstallInProgress before stopping us, so
        // an authorized removal is not flagged here.
        try
        {
            if (_gate.IsInstalled() && !GateService.AuthorizedUninstallInProgress)
                Notifier.NotifySync("service-stopped", "Guardian service was stopped (not via the authorized unlock path).");
        }
        catch { }
        // The loop is cancelled and awaited first, so no timer-driven Apply runs during teardown
        // and engages the DNS redirect again after Restore.
        await base.StopAsync(cancellationToken);
        // Watchers go first so a watch-triggered Apply cannot run while the blocker, proxy and
        // redirect are being torn down.
        foreach (var w in _watchers) w.Dispose();
        try { _appBlocker.Dispose(); } catch { }
        // Restore our engaged DNS redirect so we never leave the adapter pointing at
        // a proxy that will no longer be answering.
        try { DnsClientRedirector.Restore(); } catch { }
        await _dnsProxy.DisposeAsync();
        if (_blockServer != null)
            await _blockServer.DisposeAsync();
    }
}
