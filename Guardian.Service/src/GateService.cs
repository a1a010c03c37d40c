using System.Text.RegularExpressions;
using Guardian.Core;
using Guardian.Core.Ipc;

namespace Guardian.Service;

/// <summary>
/// Control surface for the Guardian GUI. Changes that weaken protection are gated by the
/// partner password; additions never are.
/// </summary>
public sealed class GateService
{
    /// <summary>Set true while doing a partner-authorized uninstall, so the self-defence policy
    /// engine doesn't try to "repair" the very removal being carried out.</summary>
    public static volatile bool AuthorizedUninstallInProgress;

    private readonly EnforcementEngine _engine;
    private readonly System.Net.Http.HttpClient _http;

    /// <summary>Set by a heartbeat that reports an approved request waiting for this device.</summary>
    public static volatile bool RemovalDue;

    private const string HostsStart = "# === GUARDIAN START - managed by app.bradeno.guardian, do not edit ===";
    private const string HostsEnd = "# === GUARDIAN END ===";
    private const string RetractedUrl = "https://blocklists.example/storage/v1/object/public/blocklists/retracted.txt";
    private const int RetractedCap = 500;

    public GateService(EnforcementEngine engine)
    {
        _engine = engine;
        _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Guardian/1.0");
    }

    // MARK: partner

    /// <summary>Loads the stored salt+hash, or null if no password is installed.</summary>
    private static PartnerSecret? LoadSecret()
        => File.Exists(GuardianPaths.PartnerHash)
            ? PartnerSecret.FromFileContents(File.ReadAllText(GuardianPaths.PartnerHash))
            : null;

    public bool VerifyPartner(string attempt) => LoadSecret()?.Verify(attempt) == true;

    /// <summary>Installed either way round: the protection password is on this device, or
    /// pending for the guardian to set from the relay. True once password.pending exists, so
    /// the pipe and the tray keep answering in "waiting for your guardian" mode too.</summary>
    public bool IsInstalled()
        => File.Exists(GuardianPaths.PartnerHash) || File.Exists(GuardianPaths.PartnerPending);

    /// <summary>password.pending without any password.hash: the remote path is waiting for the
    /// guardian to set the password from the circle.</summary>
    public static bool PasswordPending()
        => File.Exists(GuardianPaths.PartnerPending) && !File.Exists(GuardianPaths.PartnerHash);

    /// <summary>The salt the guardian builds the password hash against.</summary>
    public static string? PendingSalt()
    {
        try
        {
            var salt = File.Exists(GuardianPaths.PartnerPending)
                ? File.ReadAllText(GuardianPaths.PartnerPending).Trim()
                : "";
            return Regex.IsMatch(salt, "^[0-9a-f]{16,128}$") ? salt : null;
        }
        catch { return null; }
    }

    /// <summary>Whether the guardian has opened hands-on password entry on this device. The
    /// stored timestamp marks the end of that period; an expired timestamp simply stops
    /// granting.</summary>
    private static bool LocalEntryAllowed()
    {
        try
        {
            if (!File.Exists(GuardianPaths.PartnerLocalOk)) return false;
            return DateTimeOffset.TryParse(File.ReadAllText(GuardianPaths.PartnerLocalOk).Trim(), out var until)
                   && until > DateTimeOffset.UtcNow;
        }
        catch { return false; }
    }

    /// <summary>Ends the remote setup: the pending salt and the local-entry grant both go.</summary>
    internal static void ConsumePending()
    {
        foreach (var path in new[] { GuardianPaths.PartnerPending, GuardianPaths.PartnerLocalOk })
        {
            AclManager.Unlock(path);
            TryDelete(path);
        }
        SelfDefense.DropStashedPending();
    }

    // MARK: install

    public async Task<(bool ok, string? error, string? recoveryCode)> InstallAsync(InstallSettings settings, string partnerPassword)
    {
        Directory.CreateDirectory(GuardianPaths.StateDir);
        Directory.CreateDirectory(GuardianPaths.CaDir);

        string? recoveryCode = null;
        var isFresh = !File.Exists(GuardianPaths.PartnerHash);
        var pending = PasswordPending();

        if (!isFresh)
        {
            if (!VerifyPartner(partnerPassword)) return (false, "incorrect partner password — nothing changed.", null);
        }
        else
        {
            if (pending)
            {
                // The guardian sets this password from the website; typing it here needs the
                // guardian to have allowed local entry.
                if (!LocalEntryAllowed() || settings.RemoteGuardian || string.IsNullOrEmpty(partnerPassword))
                    return (false, "This PC is waiting for its guardian to set the password from the website. "
                        + "To set it here instead, ask them to choose \"Set it on the device\" in their circle.", null);
            }

            if (settings.RemoteGuardian)
            {
                // Remote guardian: this device never holds the raw password. Keep the salt for the
                // web flow and wait for the guardian to submit the derived hash. An existing
                // pending salt is kept, so repeat installs change nothing.
                if (PendingSalt() is null)
                {
                    WriteLocked(GuardianPaths.PartnerPending, PartnerSecret.RandomSalt() + "\n");
                    GuardianLog.Write("installed waiting for the guardian to set the password from the website");
                }
                ClearUnlockRequest();
            }
            else
            {
                if (string.IsNullOrEmpty(partnerPassword)) return (false, "empty password not allowed", null);
                var secret = PartnerSecret.Make(partnerPassword);
                WriteLocked(GuardianPaths.PartnerHash, secret.FileContents + "\n");

                // Recovery code: returned once here and stored only as a salted hash.
                recoveryCode = RecoveryCode.Generate(4, 4);
                var rsecret = PartnerSecret.Make(RecoveryCode.Normalize(recoveryCode));
                WriteLocked(GuardianPaths.RecoveryHash, rsecret.FileContents + "\n");

                ClearUnlockRequest();

                // If the password was set here by way of local entry, it is the one the guardian
                // was waiting on: drop the pending salt, as a collected remote key would.
                if (pending)
                {
                    ConsumePending();
                    GuardianLog.Write("guardian allowed the password to be set on this PC; set here");
                }
            }
        }

        var config = GuardianConfig.Load();
        config.DelayHours = isFresh ? settings.CoolingOffHours : config.DelayHours;
        config.Categories = settings.Categories.Count > 0 ? settings.Categories : config.Categories;
        config.ConfigureFirefox = settings.ConfigureFirefox;
        config.EnableHttpsBlockPage = settings.EnableHttpsBlockPage;
        config.AccountabilityMode = settings.Mode;
        if (config.Mode == EngineMode.Dns && config.UpstreamDns.Count == 0)
        {
            // Preserve the resolvers this device was using so leaving DNS-redirect mode (where
            // we'd look like the device's resolver to Windows) restores normal operation.
            var caught = Dns.DnsClientRedirector.CaptureUpstreams();
            config.UpstreamDns = caught.Select(ip => ip.ToString()).ToList();
            GuardianLog.Write($"captured {config.UpstreamDns.Count} upstream resolver(s): {string.Join(", ", config.UpstreamDns)}");
        }
        config.Save();
        AclManager.Lock(GuardianPaths.Config);

        // Seed the domain files (preserve existing content so a reinstall doesn't wipe curation).
        TouchIfMissing(GuardianPaths.MasterList);
        TouchIfMissing(GuardianPaths.Exceptions);
        TouchIfMissing(GuardianPaths.Additions);
        TouchIfMissing(GuardianPaths.BlockedAppsAdditions);
        TouchIfMissing(GuardianPaths.BlockedAppsEnforced);
        TouchIfMissing(GuardianPaths.AppExceptions);
        if (!File.Exists(GuardianPaths.AdBlockState)) File.WriteAllText(GuardianPaths.AdBlockState, "off");

        DeployStaticAssets();
        await RefreshCuratedInternalAsync(config);
        await RefreshAdListInternalAsync(config);
        _engine.Apply();
        return (true, null, recoveryCode);
    }

    // MARK: additions / site list

    public (bool ok, string? error) AddSite(string domain)
    {
        var normalized = DomainNormalizer.NormalizeUserEntry(domain);
        if (normalized is null) return (false, "not a valid domain");
        AppendUnique(GuardianPaths.Additions, normalized);
        _engine.Apply();
        return (true, null);
    }

    public ListSitesResult ListSites()
    {
        var exceptions = EnforcementEngine.ReadLinesNormalized(GuardianPaths.Exceptions);
        return new ListSitesResult
        {
            Blocked = EnforcementEngine.ReadLinesNormalized(GuardianPaths.MasterList).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList(),
            Exceptions = exceptions.Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList(),
        };
    }

    // MARK: app blocking (apps.additions.txt; same key format as the partner removals)

    public (bool ok, string? error) BlockApp(BlockedApp app)
    {
        var normalized = AppBlockMath.ParseLine(AppBlockMath.FormatLine(app));
        if (normalized is null)
            return (false, "not a blockable app (no path or publisher)");
        AppendUniqueAppRule(GuardianPaths.BlockedAppsAdditions, normalized);
        _engine.Apply();
        return (true, "blocked app: " + normalized.Name);
    }

    public ListBlockedAppsResult ListBlockedApps()
        => new()
        {
            Apps = EnforcementEngine.ReadBlockedAppRules(GuardianPaths.BlockedAppsEnforced)
                .Select(a => { a.Key = AppBlockMath.KeyOf(a); return a; })
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
        };

    public async Task<(bool ok, string? error)> RefreshCuratedAsync()
    {
        var config = GuardianConfig.Load();
        var ok = await RefreshCuratedInternalAsync(config);
        _engine.Apply();
        return ok ? (true, null) : (false, "could not fetch curated list (offline?)");
    }

    // MARK: ad blocking

    public (bool ok, string? error) SetAdBlock(bool enabled)
    {
        AclManager.Unlock(GuardianPaths.AdBlockState);
        File.WriteAllText(GuardianPaths.AdBlockState, enabled ? "on" : "off");
        _engine.Apply();
        return (true, null);
    }

    public bool AdBlockEnabled() => File.Exists(GuardianPaths.AdBlockState) && File.ReadAllText(GuardianPaths.AdBlockState).Trim() == "on";

    // MARK: forced SafeSearch / YouTube restricted mode.
    // config.json is SYSTEM-owned, so it is written through an unlock -> write -> relock.
    // Weakening the filter (turning SafeSearch off) needs the partner password; turning it on
    // does not.
    public (bool ok, string? error) SetSafeSearch(bool enabled, string partnerPassword)
    {
        if (!enabled && !VerifyPartner(partnerPassword ?? ""))
            return (false, "disabling SafeSearch needs the partner password");
        var cfg = GuardianConfig.Load();
        cfg.SafeSearch = enabled;
        cfg.SafeSearchChosen = true;   // explicit choice: stops the install default from seizing it
        AclManager.Unlock(GuardianPaths.Config);
        cfg.Save();
        AclManager.Lock(GuardianPaths.Config);
        _engine.Apply();
        Notifier.Notify(enabled ? "safesearch-on" : "safesearch-off",
            enabled ? "Forced SafeSearch was enabled." : "Forced SafeSearch was disabled.");
        return (true, enabled ? "SafeSearch enforced" : "SafeSearch disabled");
    }

    public bool SafeSearchEnabled() => GuardianConfig.Load().SafeSearch;

    // Comments on lifts forced restricted mode, a weakening, so it needs the partner password;
    // switching them off does not.
    public (bool ok, string? error) SetYouTubeComments(bool on, string partnerPassword)
    {
        if (on && !VerifyPartner(partnerPassword ?? ""))
            return (false, "turning YouTube comments on needs the partner password");
        var changed = false;
        GuardianConfig.Update(c =>
        {
            changed = c.YouTubeRestricted != !on;
            c.YouTubeRestricted = !on;
        });
        if (!changed)
            return (true, null);
        _engine.Apply();
        Notifier.Notify(on ? "youtube-comments-on" : "youtube-comments-off",
            on ? "YouTube comments were switched on." : "YouTube comments were switched off.");
        return (true, null);
    }

    // MARK: notifications (opt-in counterparty notification channel)

    public (bool ok, string? error) SetNotify(NotifySettings settings, string partnerPassword)
    {
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect partner password");
        var cfg = GuardianConfig.Load();
        // A plain channel save doesn't know the account's enrollment, so it must not erase it.
        if (string.IsNullOrWhiteSpace(settings.RelayDeviceToken))
        {
            settings.RelayUrl = cfg.Notify.RelayUrl;
            settings.RelayDeviceId = cfg.Notify.RelayDeviceId;
            settings.RelayDeviceToken = cfg.Notify.RelayDeviceToken;
            settings.RelayPartners = cfg.Notify.RelayPartners;
        }
        cfg.Notify = settings;
        AclManager.Unlock(GuardianPaths.Config);   // config.json is SYSTEM-owned
        cfg.Save();
        AclManager.Lock(GuardianPaths.Config);
        if (settings.Enabled) Notifier.Notify("notify-configured", "Notification channel configured. You will get alerts here if Guardian is tampered with, unlocked, or uninstalled.");
        return (true, settings.Enabled ? "notifications configured (test alert sent)" : "notifications disabled");
    }

    public (bool ok, string? error) TestNotify(string partnerPassword)
    {
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect partner password");
        if (!GuardianConfig.Load().Notify.Enabled) return (false, "no notification channel configured yet");
        Notifier.Notify("test", "This is a Guardian test alert. If you received it, notifications are working.");
        return (true, "test alert sent");
    }

    // MARK: relay enrollment & site reports

    public async Task<(bool ok, string? error, List<string> sentTo)> EnrollRelayAsync(string label, List<string> emails, string partnerPassword, string? userToken = null)
    {
        // The remote install flow enrolls the device while the password is still waiting for
        // the guardian's own hash, so no password exists for this request to verify.
        var pendingRemote = PasswordPending() && !GuardianConfig.Load().Notify.RelayEnrolled;
        if (!pendingRemote && !VerifyPartner(partnerPassword))
            return (false, "incorrect partner password", new List<string>());

        var valid = emails.Where(e => !string.IsNullOrWhiteSpace(e) && e.Contains('@')).Select(e => e.Trim()).Distinct().ToList();
        if (valid.Count == 0) return (false, "enter at least one partner email", new List<string>());

        var config = GuardianConfig.Load();
        var relayUrl = string.IsNullOrWhiteSpace(config.Notify.RelayUrl) ? new NotifySettings().RelayUrl : config.Notify.RelayUrl;
        var useLabel = string.IsNullOrWhiteSpace(label) ? DeviceName.Model() : label;

        // Reuse any existing enrollment so a repeat install doesn't clobber it.
        var existing = config.Notify.RelayDeviceToken;
        var reply = await GuardianRelay.EnrollAsync(relayUrl, useLabel, valid, existing, userToken);
        if (reply.Error is not null)
            return (false, "relay enrollment failed: " + reply.Error, new List<string>());
        if (string.IsNullOrWhiteSpace(reply.DeviceToken) && string.IsNullOrWhiteSpace(existing))
            return (false, "relay enrollment failed: no token returned", new List<string>());

        config.Notify.RelayUrl = relayUrl;
        if (!string.IsNullOrWhiteSpace(reply.DeviceId)) config.Notify.RelayDeviceId = reply.DeviceId;
        if (!string.IsNullOrWhiteSpace(reply.DeviceToken)) config.Notify.RelayDeviceToken = reply.DeviceToken;
        foreach (var e in valid)
        {
            var parts = e.Split(':', 2);
            var email = parts[0].Trim();
            if (!config.Notify.RelayPartners.Any(p => string.Equals(p.Email, email, StringComparison.OrdinalIgnoreCase)))
                config.Notify.RelayPartners.Add(new RelayPartner { Email = email, Verified = false, Role = parts.Length > 1 && parts[1].Trim() == "member" ? "member" : "guardian" });
        }

        AclManager.Unlock(GuardianPaths.Config);
        config.Save();
        AclManager.Lock(GuardianPaths.Config);

        var sentTo = reply.VerificationSentTo;
        Notifier.Notify("relay-enrolled",
            $"This device ({useLabel}) was enrolled for accountability alerts to {string.Join(", ", valid.Select(v => v.Split(':')[0]))}.");
        return (true, null, sentTo);
    }

    public async Task<(bool ok, string? error)> ReportSiteAsync(string domain, string? note)
    {
        // Reporting a site changes nothing on this device, so it does NOT require the partner
        // password.
        var normalized = DomainNormalizer.NormalizeUserEntry(domain);
        if (normalized is null) return (false, "that doesn't look like a website address");
        return await GuardianRelay.ReportSiteAsync(GuardianConfig.Load().Notify, normalized,
            SiteReportGate.CleanNote(note ?? ""), "windows");
    }

    // MARK: message log

    public MessageLogResult ListMessages() => new() { Messages = MessageLog.Read() };

    public (bool ok, string? error) ChangePartnerPassword(string current, string newPassword)
    {
        if (!VerifyPartner(current)) return (false, "incorrect current password");
        if (string.IsNullOrEmpty(newPassword)) return (false, "empty password not allowed");
        var secret = PartnerSecret.Make(newPassword, LoadSecret()?.Salt);
        AclManager.Unlock(GuardianPaths.PartnerHash);        // hash is SYSTEM-owned
        File.WriteAllText(GuardianPaths.PartnerHash, secret.FileContents + "\n");
        AclManager.Lock(GuardianPaths.PartnerHash);
        Notifier.Notify("password-changed", "The Guardian partner password was changed.");
        return (true, null);
    }

    // MARK: partner-password-gated removals (additions NEVER gated)

    public (bool ok, string? error) RemoveSite(string domain, string partnerPassword)
    {
        var normalized = DomainNormalizer.NormalizeUserEntry(domain);
        if (normalized is null) return (false, "not a valid domain");
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect password");
        AppendUnique(GuardianPaths.Exceptions, normalized);
        _engine.Apply();
        return (true, "unblocked: " + normalized);
    }

    public (bool ok, string? error) UnremoveSite(string domain, string partnerPassword)
    {
        var normalized = DomainNormalizer.NormalizeUserEntry(domain);
        if (normalized is null) return (false, "not a valid domain");
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect password");
        RemoveLine(GuardianPaths.Exceptions, normalized);
        _engine.Apply();
        return (true, "re-enabled blocking for: " + normalized);
    }

    public (bool ok, string? error) RemoveBlockedApp(string key, string partnerPassword)
    {
        var rule = AppBlockMath.ParseLine(key);
        if (rule is null) return (false, "not a valid blocked-app key");
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect password");
        AppendUniqueAppRule(GuardianPaths.AppExceptions, rule);
        _engine.Apply();
        Notifier.Notify("app-unblocked", "An app block was lifted by the partner: " + rule.Name);
        return (true, "unblocked app: " + rule.Name);
    }

    public (bool ok, string? error) UnremoveBlockedApp(string key, string partnerPassword)
    {
        var rule = AppBlockMath.ParseLine(key);
        if (rule is null) return (false, "not a valid blocked-app key");
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect password");
        RemoveAppRuleByKey(GuardianPaths.AppExceptions, AppBlockMath.KeyOf(rule));
        _engine.Apply();
        return (true, "re-enabled blocking for app: " + rule.Name);
    }

    public (bool ok, string? error) SetMode(GuardianMode mode)
    {
        var config = GuardianConfig.Load();
        config.AccountabilityMode = mode;
        AclManager.Unlock(GuardianPaths.Config);
        config.Save();
        AclManager.Lock(GuardianPaths.Config);
        return (true, null);
    }

    public UnlockState RequestUnlock(string partnerPassword)
    {
        if (!VerifyPartner(partnerPassword)) return new UnlockState { Phase = UnlockPhase.None };
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        AclManager.Unlock(GuardianPaths.UnlockRequest);
        File.WriteAllText(GuardianPaths.UnlockRequest, now.ToString());
        AclManager.Lock(GuardianPaths.UnlockRequest);
        GuardianLog.Write("unlock requested");
        var delay = GuardianConfig.Load().DelayHours;
        // Alert at request time (when there's still time to notice and cancel), not at maturity.
        Notifier.Notify("unlock-requested", $"An unlock was requested — Guardian may be uninstalled in {delay}h. Blocking stays active until then.");
        return UnlockStatus();
    }

    public UnlockState UnlockStatus()
    {
        var delay = GuardianConfig.Load().DelayHours;
        if (!File.Exists(GuardianPaths.UnlockRequest)) return new UnlockState { Phase = UnlockPhase.None };
        if (!long.TryParse(File.ReadAllText(GuardianPaths.UnlockRequest).Trim(), out var requested))
            return new UnlockState { Phase = UnlockPhase.None };
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var elapsed = now - requested;
        var window = delay * 3600L;
        if (elapsed >= window) return new UnlockState { Phase = UnlockPhase.Mature };
        var remaining = (int)((window - elapsed + 59) / 60);
        return new UnlockState { Phase = UnlockPhase.Cooling, MinutesRemaining = remaining };
    }

    public (bool ok, string? error) CancelUnlock(string partnerPassword)
    {
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect password");
        ClearUnlockRequest();
        Notifier.Notify("unlock-cancelled", "A pending unlock was cancelled; Guardian is fully locked again.");
        return (true, "pending unlock cancelled");
    }

    private static void ClearUnlockRequest()
    {
        AclManager.Unlock(GuardianPaths.UnlockRequest);
        TryDelete(GuardianPaths.UnlockRequest);
    }

    // MARK: recovery code (the only way back in if the partner password is lost)

    /// <summary>True if the normalized recovery code matches the stored hash.</summary>
    public bool VerifyRecovery(string attempt)
    {
        if (!File.Exists(GuardianPaths.RecoveryHash)) return false;
        var secret = PartnerSecret.FromFileContents(File.ReadAllText(GuardianPaths.RecoveryHash));
        return secret is not null && secret.Verify(RecoveryCode.Normalize(attempt));
    }

    public (bool ok, string? error) Uninstall(string partnerPassword)
    {
        if (!File.Exists(GuardianPaths.PartnerHash)) return (false, "no partner password set — nothing to gate against.");
        var state = UnlockStatus();
        if (state.Phase != UnlockPhase.Mature)
            return (false, state.Phase == UnlockPhase.Cooling
                ? $"cooling-off not elapsed: {state.MinutesRemaining} minute(s) remaining."
                : "no unlock pending. Request an unlock first.");
        if (!VerifyPartner(partnerPassword)) return (false, "incorrect password");
        return PerformUninstall("authorized unlock (matured cooling-off + partner password)");
    }

    /// <summary>Emergency bypass: immediate (no cooling-off), accepting EITHER the partner password
    /// or the recovery code. Either one is sufficient.</summary>
    public (bool ok, string? error) EmergencyUninstall(string secret)
    {
        if (!File.Exists(GuardianPaths.PartnerHash)) return (false, "not installed — nothing to remove.");
        var byPartner = VerifyPartner(secret);
        var byRecovery = !byPartner && VerifyRecovery(secret);
        if (!byPartner && !byRecovery) return (false, "incorrect partner password or recovery code");
        return PerformUninstall(byPartner ? "emergency (partner password, no cooling-off)" : "emergency (recovery code)");
    }

    private (bool ok, string? error) PerformUninstall(string reason)
    {
        GuardianLog.Write("uninstall: " + reason + " — tearing down");
        AuthorizedUninstallInProgress = true;
        // Attributed in the log about to be deleted, and tried over the counterparty channel.
        Notifier.Notify("uninstall-authorized", "Guardian is being uninstalled (" + reason + ").");
        SelfDefense.Disarm();                   // drop the watchdog before teardown
        TryDelete(GuardianPaths.PartnerHash);
        TryDelete(GuardianPaths.RecoveryHash);
        ClearUnlockRequest();
        Dns.DnsClientRedirector.Restore();      // bring ourselves back off the device's DNS path
        BrowserPolicyManager.Remove();
        ClearHostsBlock();
        FirewallManager.Remove();
        CertificateAuthority.RemoveTrust();
        try
        {
            AclManager.Unlock(GuardianPaths.StateDir);
            if (Directory.Exists(GuardianPaths.StateDir)) Directory.Delete(GuardianPaths.StateDir, recursive: true);
        }
        catch (Exception e) { GuardianLog.Write("state dir delete failed: " + e.Message); }
        SelfDefense.ScheduleSelfRemoval();      // removes the service binary itself
        return (true, "uninstall complete — Guardian is removing itself now.");
    }

    /// <summary>Reads a device-state file, trimmed; missing or unreadable means "".</summary>
    private static string ReadTrim(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
        catch { return ""; }
    }

    // MARK: status snapshot (for the GUI)

    public GuardianStatus Status()
    {
        var config = GuardianConfig.Load();
        return new GuardianStatus
        {
            Installed = IsInstalled(),
            Version = "1.0",
            ServiceRunning = true,                       // if this answer came back, the service is up
            HostsApplied = HostsContainsBlock(),
            BlockedDomainCount = EnforcementEngine.ReadLinesNormalized(GuardianPaths.MasterList).Distinct().Count(),
            AdBlockEnabled = AdBlockEnabled(),
            SafeSearchEnabled = config.SafeSearch,
            YouTubeCommentsOn = !config.YouTubeRestricted,
            NotifyConfigured = config.Notify.Enabled,
            RelayEnrolled = config.Notify.RelayEnrolled,
            PasswordPending = PasswordPending(),
            // Only shown while local entry is actually allowed.
            LocalEntryUntil = PasswordPending() && LocalEntryAllowed()
                ? ReadTrim(GuardianPaths.PartnerLocalOk) : null,
            DohFirewallActive = FirewallManager.IsActive(),
            CaTrusted = File.Exists(GuardianPaths.CaCert),
            Mode = EnforcementEngine.EffectiveMode(config),   // what's ACTUALLY enforced
            DnsRedirected = Dns.DnsClientRedirector.AnyRedirected(),
            WebsiteFilterState = ReadTrim(GuardianPaths.DnsFilterState) is { Length: > 0 } s ? s : "off",
            AiAgentsBlocked = ReadTrim(GuardianPaths.AiAgentsState) switch
            {
                "on" => true, "off" => false, _ => null,
            },
            Pause = PauseWindow.Parse(ReadTrim(GuardianPaths.PausedUntil)) is { } p
                    && !p.HasEnded(DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                ? new PauseStatus
                {
                    StartUtc = DateTimeOffset.FromUnixTimeSeconds(p.Start).ToString("o"),
                    EndUtc = DateTimeOffset.FromUnixTimeSeconds(p.End).ToString("o"),
                }
                : null,
            // The last stored removal status, for display only.
            RemovalRequest = RemovalRequestInfo.FromState(
                ReadTrim(GuardianPaths.RemovalState), DateTimeOffset.UtcNow),
            BrowserDohDisabled = BrowserPolicyManager.IsDohDisabled(),
            BlockedAppCount = EnforcementEngine.ReadBlockedAppRules(GuardianPaths.BlockedAppsEnforced).Count,
            AccountabilityMode = config.AccountabilityMode,
            RelayPartners = config.Notify.RelayPartners,
            Unlock = UnlockStatus(),
        };
    }

    private static bool HostsContainsBlock()
    {
        try { return File.Exists(GuardianPaths.HostsFile) && File.ReadAllText(GuardianPaths.HostsFile).Contains(HostsStart); }
        catch { return false; }
    }

    // MARK: internals

    private async Task<bool> RefreshCuratedInternalAsync(GuardianConfig config)
    {
        var merged = new SortedSet<string>(StringComparer.Ordinal);
        var any = false;
        foreach (var url in config.CuratedUrls())
        {
            try
            {
                var text = await _http.GetStringAsync(url);
                foreach (var d in DomainNormalizer.NormalizeHostsLines(text.Split('\n'))) merged.Add(d);
                any = true;
            }
            catch (Exception e)
            {
                // Offline / 404 tolerated; the existing file is kept.
                GuardianLog.Write("curated fetch failed " + url + ": " + e.Message);
            }
        }
        if (any)
        {
            WriteLocked(GuardianPaths.CuratedList, string.Join("\n", merged) + "\n");
            GuardianLog.Write($"curated refreshed: {merged.Count} entries");
        }
        else if (!File.Exists(GuardianPaths.CuratedList))
        {
            WriteLocked(GuardianPaths.CuratedList, "");
        }
        return any;
    }

    // MARK: relay partner-secret (installer-time no-typed-password install)

    /// <summary>Sets the pending protection password on this device, from someone entering it
    /// locally after the guardian allowed local entry.</summary>
    public (bool ok, string? error) SetPasswordHere(string password, int delayHours)
    {
        if (!PasswordPending())
            return (false, "this PC already has its protection password");
        if (!LocalEntryAllowed())
            return (false, "To set the password on this PC, your guardian first chooses "
                + "\"Set it on the device\" in their circle.");
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            return (false, "use at least 8 characters");
        if (delayHours is < 1 or > 168)
            return (false, "the waiting period must be 1 to 168 hours");

        var salt = PendingSalt() ?? PartnerSecret.RandomSalt();
        GuardianConfig.Update(c => c.DelayHours = delayHours);
        WriteLocked(GuardianPaths.PartnerHash, PartnerSecret.Make(password, salt).FileContents + "\n");
        ConsumePending();
        GuardianLog.Write("protection password set on this PC by the guardian");
        Notifier.Notify("guardian-armed", "Your guardian set the protection password on this computer. Guardian is now fully armed.");
        _engine.Apply();
        return (true, null);
    }

    /// <summary>Asks the guardian, through the relay, to pause ("disable") or remove protection.</summary>
    public async Task<(bool ok, string? error)> RequestRemovalAsync(string kind, string reason)
    {
        var cfg = GuardianConfig.Load().Notify;
        if (!cfg.RelayEnrolled)
            return (false, "Invite a guardian first — requests go to them.");
        if (PasswordPending())
            return (false, "Your guardian hasn't set the protection password yet.");
        var requestKind = kind == "disable" ? "disable" : "remove";
        string? err = null;
        var raw = await Task.Run(() =>
        {
            var body = new Dictionary<string, object> { ["op"] = "request", ["kind"] = requestKind };
            var trimmed = (reason ?? "").Trim();
            body["reason"] = trimmed.Length > 0 ? trimmed[..Math.Min(trimmed.Length, 500)] : null;
            return GuardianRelay.TryRemoval(cfg, body, out err);
        });
        if (raw is null) return (false, err);
        await RemovalStateSyncAsync();
        GuardianLog.Write("asked the guardian to " + (requestKind == "disable" ? "pause" : "remove") + " protection");
        return (true, null);
    }

    /// <summary>Withdraws this device's pending request.</summary>
    public async Task<(bool ok, string? error)> CancelRemovalRequestAsync()
    {
        var cfg = GuardianConfig.Load().Notify;
        string? err = null;
        var raw = await Task.Run(() => GuardianRelay.TryRemoval(cfg, new() { ["op"] = "cancel" }, out err));
        if (raw is null) return (false, err);
        await RemovalStateSyncAsync();
        return (true, null);
    }

    /// <summary>Ends a pause early. Strengthening protection is never gated.</summary>
    public (bool ok, string? error) ResumeProtection()
    {
        if (!File.Exists(GuardianPaths.PausedUntil))
            return (true, "Protection is not paused.");
        AclManager.Unlock(GuardianPaths.PausedUntil);
        TryDelete(GuardianPaths.PausedUntil);
        _engine.Apply();
        GuardianLog.Write("protection resumed by the person");
        Notifier.Notify("protection-resumed", "Protection was switched back on. Blocking is active again.");
        return (true, null);
    }

    /// <summary>Fetches the removal request status from the relay and stores it for the GUI.</summary>
    public static async Task RemovalStateSyncAsync()
    {
        var cfg = GuardianConfig.Load().Notify;
        string? err = null;
        var raw = await Task.Run(() => GuardianRelay.TryRemoval(cfg, new() { ["op"] = "status" }, out err));
        if (raw is null) return;
        try { using var _ = System.Text.Json.JsonDocument.Parse(raw); } catch { return; }
        WriteStateFile(GuardianPaths.RemovalState, raw);
    }

    /// <summary>Applies a heartbeat's removal slice; no second request. A stale reply can at
    /// worst show a request that has since gone, until the next poll corrects it.</summary>
    public static void RemovalFromHeartbeat(string reply)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(reply);
            if (!doc.RootElement.TryGetProperty("removal", out var r)
                || r.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            var req = r.TryGetProperty("request", out var rq) ? rq.GetRawText() : "null";
            WriteStateFile(GuardianPaths.RemovalState, "{\"request\":" + req + "}");
            if (r.TryGetProperty("approved_waiting", out var aw)
                && aw.ValueKind == System.Text.Json.JsonValueKind.True) RemovalDue = true;
        }
        catch { }
    }

    private static void WriteStateFile(string path, string text)
    {
        try { File.WriteAllText(path, text.Trim() + "\n"); }
        catch (Exception e) { GuardianLog.Write("writing " + Path.GetFileName(path) + " failed: " + e.Message); }
    }

    /// <summary>Any guardian's approved one-time request for this device, acted on by the
    /// device's own code and acknowledged once. The acted-on list is written BEFORE the
    /// acknowledgement, so a lost reply can never act twice.</summary>
    public async Task RemovalPullAsync()
    {
        if (!File.Exists(GuardianPaths.PartnerHash)) return;
        var cfg = GuardianConfig.Load().Notify;
        if (!cfg.RelayEnrolled) return;
        var state = RemovalRequestInfo.FromState(
            ReadTrim(GuardianPaths.RemovalState), DateTimeOffset.UtcNow);
        var inflight = state?.InFlight ?? false;
        var due = RemovalDue;               // a heartbeat named the moment: act now
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!due && !inflight) return;      // idle devices cost nothing
        if (!due && now - removalPolled < 30) return;
        // Never stack a second poll on one still in flight.
        if (Interlocked.Exchange(ref removalBusy, 1) == 1) return;
        try
        {
            removalPolled = now;
            RemovalDue = false;

            string? err = null;
            var raw = await Task.Run(() => GuardianRelay.TryRemoval(cfg, new() { ["op"] = "poll" }, out err));
            if (raw is null) return;        // transport trouble; the next beat retries
            var approved = ApprovedRequest.FromPoll(raw);
            if (approved is null)
            {
                if (inflight) await RemovalStateSyncAsync();   // lapsed/denied: show the idle card
                return;
            }

            var acted = File.Exists(GuardianPaths.RemovalActed)
                ? File.ReadAllLines(GuardianPaths.RemovalActed).ToList() : new List<string>();
            if (acted.Contains(approved.Id))
            {
                // Already applied (an acknowledgement that didn't get through, or a second
                // guardian approving): just close it out.
                await AckAsync(cfg, approved.Id, "applied", "already applied on this device");
                await RemovalStateSyncAsync();
                return;
            }

            acted.Add(approved.Id);
            WriteLocked(GuardianPaths.RemovalActed,
                string.Join("\n", acted.TakeLast(200)) + "\n");

            // Defence in depth: the relay forwarded this, but the DEVICE still proves that a
            // guardian asked, against its own stored secret.
            string result, detail;
            if (!RemovalProof.Verify(approved.Proof, approved.Id, LoadSecret()))
                (result, detail) = ("rejected", "proof did not verify");
            else if (approved.Kind == "disable")
            {
                if (approved.DisableHours is not { } hours)
                    (result, detail) = ("failed", "unrecognised request");
                else
                {
                    // No waiting period when the guardian approved an immediate pause.
                    var applyDelay = approved.Immediate
                        ? 0
                        : Math.Clamp(GuardianConfig.Load().DelayHours, 0, 168);
                    var window = PauseWindow.Make(now, hours, applyDelay);
                    if (window is null)
                        (result, detail) = ("failed", "pause must be between 1 and 720 hours");
                    else
                    {
                        WriteLocked(GuardianPaths.PausedUntil, window.FileContents + "\n");
                        (result, detail) = ("applied", applyDelay > 0
                            ? $"pause of {hours}h starts after the {applyDelay}h waiting period"
                            : $"paused for {hours}h");
                        Notifier.Notify("protection-paused",
                            applyDelay > 0
                                ? $"A {hours}-hour pause was approved by the guardian. It starts after the {applyDelay}-hour waiting period and switches back on automatically."
                                : $"Protection was paused for {hours}h with guardian approval. It switches back on automatically when the pause ends.");
                    }
                }
            }
            else if (approved.Kind == "remove")
            {
                // Starts the cooling-off period. Blocking stays fully active until the removal
                // is completed after it.
                AclManager.Unlock(GuardianPaths.UnlockRequest);
                File.WriteAllText(GuardianPaths.UnlockRequest, now.ToString());
                AclManager.Lock(GuardianPaths.UnlockRequest);
                var delay = GuardianConfig.Load().DelayHours;
                (result, detail) = ("applied", "waiting period started");
                Notifier.Notify("unlock-requested",
                    $"A removal was approved by the guardian. Guardian may be uninstalled in {delay}h; blocking stays fully active until then, and this can still be cancelled.");
            }
            else
                (result, detail) = ("failed", "unrecognised request");

            GuardianLog.Write($"removal request {approved.Id} ({approved.Kind}): {result}");
            await RemovalStateSyncAsync();
            // The acted-on mark above stops any retry.
            var acked = await AckAsync(cfg, approved.Id, result, detail);
            if (!acked) GuardianLog.Write("could not report the result; will not retry (already acted)");
        }
        catch (Exception e)
        {
            GuardianLog.Write("removal pull failed: " + e.Message);
        }
        finally
        {
            Interlocked.Exchange(ref removalBusy, 0);
        }
    }

    private static async Task<bool> AckAsync(NotifySettings cfg, string id, string result, string detail)
    {
        string? err = null;
        var raw = await Task.Run(() => GuardianRelay.TryRemoval(cfg, new()
        {
            ["op"] = "ack", ["request_id"] = id, ["result"] = result, ["detail"] = detail,
        }, out err));
        return raw is not null;
    }

    /// <summary>Receives the protection password set remotely by the guardian: a sealed
    /// password from another device, or a digest against this device's pending salt.</summary>
    public async Task PartnerPullAsync()
    {
        if (!PasswordPending() && !KeyConfirmOwed()) return;
        if (Interlocked.Exchange(ref pullBusy, 1) == 1) return;   // never two in flight
        try
        {
            var config = GuardianConfig.Load();
            var cfg = config.Notify;
            // A sealed password already installed here still owes the relay its confirmation.
            if (KeyConfirmOwed())
            {
                if (cfg.RelayEnrolled) await ConfirmSealedKeyAsync(cfg);
                return;
            }
            var salt = PendingSalt();
            if (!cfg.RelayEnrolled || salt is null) return;

            // Another device may already have sealed this device's password to its public key.
            if (await TryCollectSealedKeyAsync(cfg)) return;

            // Ask the account's other devices, publish the salt, then pull any digest.
            await RequestSealedKeyIfDueAsync(cfg);
            await Task.Run(() => GuardianRelay.TryPartnerSecret(cfg,
                new() { ["op"] = "publish-salt", ["salt"] = salt }));
            var raw = await Task.Run(() => GuardianRelay.TryPartnerSecret(cfg,
                new() { ["op"] = "pull" }));
            if (raw is null) return;   // transport trouble; the next poll tries again

            var reply = PartnerPullReply.Parse(raw);
            // The guardian may allow local password entry; the end time is stored locally.
            if (reply.LocalEntryUntil is { } until && ReadTrim(GuardianPaths.PartnerLocalOk) != until)
            {
                WriteLocked(GuardianPaths.PartnerLocalOk, until + "\n");
                GuardianLog.Write("guardian allowed local password entry until " + until);
            }
            GuardianSettingsSync.Apply(raw);
            if (!reply.Ready)
            {
                if (raw.Contains("\"ready\":true")) GuardianLog.Write("partner pull: digest malformed, ignoring");
                return;   // no digest yet
            }

            var digest = reply.Digest!;     // Ready implies both fields are present and sane
            if (reply.DelayHours is { } settingDelay)
            {
                GuardianConfig.Update(c => c.DelayHours = settingDelay);
                GuardianLog.Write($"guardian set the waiting period to {settingDelay}h");
            }
            var line = salt + ":" + digest;
            WriteLocked(GuardianPaths.PartnerHash, line + "\n");

            // Verify first, so a digest that doesn't match our salt can never cost us the only
            // copy; then tell the server to forget the digest.
            var secret = PartnerSecret.FromFileContents(ReadTrim(GuardianPaths.PartnerHash));
            if (secret is null || secret.Salt != salt || secret.Hash != digest)
            {
                GuardianLog.Write("partner.hash did not verify after writing; leaving the digest on the server");
                return;
            }
            var confirmRaw = await Task.Run(() => GuardianRelay.TryPartnerSecret(cfg,
                new() { ["op"] = "confirm" }));
            if (confirmRaw is not null) GuardianLog.Write("server asked to forget the digest");
            else GuardianLog.Write("could not confirm collection; the server still holds the digest and will be asked again");

            ConsumePending();
            GuardianLog.Write("partner password installed from remote guardian");
            Notifier.Notify("guardian-armed", "Your guardian set the protection password. Guardian is now fully armed.");
            _engine.Apply();             // picks up any switch flip this pull carried
            return;
        }
        catch (Exception e)
        {
            GuardianLog.Write("partner pull failed: " + e.Message);
            return;
        }
        finally
        {
            Interlocked.Exchange(ref pullBusy, 0);
        }
    }

    // MARK: the partner-released hash: receiving half of the send-down channel

    /// <summary>True while a hash written from a sealed password still owes the relay its
    /// confirmation.</summary>
    public static bool KeyConfirmOwed()
    {
        var t = LoadTransfer();
        return t is not null && t.ConfirmOwed;
    }

    // The pull's transfer state: the key pair this device generated for its own request,
    // whether a sealed password is still owed a confirmation, and when the last request
    // went out.
    private sealed record TransferState(
        string PublicKey, string PrivateKey, DateTimeOffset? RequestedAt, bool ConfirmOwed);

    private static TransferState? LoadTransfer()
    {
        try
        {
            if (!File.Exists(GuardianPaths.PartnerTransfer)) return null;
            return System.Text.Json.JsonSerializer.Deserialize<TransferState>(
                File.ReadAllText(GuardianPaths.PartnerTransfer));
        }
        catch { return null; }
    }

    private static void SaveTransfer(TransferState state)
        => WriteLocked(GuardianPaths.PartnerTransfer, System.Text.Json.JsonSerializer.Serialize(state));

    private static readonly TimeSpan KeyRequestEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan KeyRequestRetry = TimeSpan.FromMinutes(10);

    /// <summary>Asks the rest of the account to answer with this device's password. Made at
    /// most every KeyRequestEvery; a failed POST retries after KeyRequestRetry instead, and
    /// never marks the request as sent.</summary>
    private async Task RequestSealedKeyIfDueAsync(NotifySettings cfg)
    {
        var now = DateTimeOffset.UtcNow;
        if (now < keyRequestNotBefore) return;

        var state = LoadTransfer();
        if (state is null || string.IsNullOrEmpty(state.PrivateKey))
        {
            // First request, or one after the private key was dropped: a fresh key pair.
            var pair = KeyTransfer.MakeKeyPair();
            state = new TransferState(pair.PublicKey, pair.PrivateKey, null, false);
            SaveTransfer(state);
        }
        if (state.RequestedAt is { } last && now - last < KeyRequestEvery) return;

        var raw = await Task.Run(() => GuardianRelay.TryPartnerSecret(cfg, new()
        {
            ["op"] = "key-request", ["public_key"] = state.PublicKey,
        }));
        if (raw is null) { keyRequestNotBefore = now + KeyRequestRetry; return; }
        SaveTransfer(state with { RequestedAt = now });
        GuardianLog.Write("asked this account's other devices for the protection password");
    }

    /// <summary>Opens a sealed password if the relay is holding one: writes the hash locally
    /// (verified afterwards, so nothing is lost mid-write), takes over the sender's waiting
    /// period, and tells the guardian. True when a password was installed.</summary>
    private async Task<bool> TryCollectSealedKeyAsync(NotifySettings cfg)
    {
        var state = LoadTransfer();
        if (state is not { RequestedAt: not null } || string.IsNullOrEmpty(state.PrivateKey))
            return false;

        var raw = await Task.Run(() => GuardianRelay.TryPartnerSecret(cfg,
            new() { ["op"] = "key-collect" }));
        if (raw is null) return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ready", out var r) || r.ValueKind != System.Text.Json.JsonValueKind.True)
                return false;
            var requestId = root.TryGetProperty("request_id", out var ri) ? ri.GetString() : null;
            var sealedBox = root.TryGetProperty("sealed", out var sb) ? sb.GetString() : null;
            int? delay = null;
            if (root.TryGetProperty("delay_hours", out var dh) && dh.ValueKind == System.Text.Json.JsonValueKind.Number
                && dh.TryGetInt32(out var n) && n is >= 1 and <= 168) delay = n;
            if (string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(sealedBox)) return false;

            string opened;
            try { opened = KeyTransfer.Open(state.PrivateKey, sealedBox, requestId); }
            catch (Exception e)
            {
                // Wrong key or an edited box: forget the request and ask again.
                GuardianLog.Write("the sealed password couldn't be opened (" + e.Message + "); asking again");
                SaveTransfer(state with { RequestedAt = null });
                return false;
            }
            if (KeyTransfer.ParseLine(opened) is not (var salt, var hash))
            {
                GuardianLog.Write("the sealed box held something other than a password line; ignoring it");
                SaveTransfer(state with { RequestedAt = null });
                return false;
            }

            if (delay is { } d)
            {
                GuardianConfig.Update(c => c.DelayHours = d);
                GuardianLog.Write($"waiting period set to {d}h, as on the sending device");
            }
            WriteLocked(GuardianPaths.PartnerHash, salt + ":" + hash + "\n");
            var secret = PartnerSecret.FromFileContents(ReadTrim(GuardianPaths.PartnerHash));
            if (secret is null || secret.Salt != salt || secret.Hash != hash)
            {
                GuardianLog.Write("partner.hash did not verify after writing the sealed password; leaving it uncollected");
                TryDelete(GuardianPaths.PartnerHash);
                return false;
            }

            // The private key leaves this device; a confirmation is owed until the relay
            // acknowledges it, so a lost POST gets sent again.
            SaveTransfer(state with { PrivateKey = "", ConfirmOwed = true });
            ConsumePending();
            GuardianLog.Write("partner password installed from another of this account's devices");
            Notifier.Notify("guardian-armed", "This PC received your guardian's protection password from another of your devices. Guardian is now fully armed.");
            _engine.Apply();
            await ConfirmSealedKeyAsync(cfg);   // best effort; confirm-owed drives a retry
            return true;
        }
        catch (Exception e)
        {
            GuardianLog.Write("sealed password pull failed: " + e.Message);
            return false;
        }
    }

    private static async Task ConfirmSealedKeyAsync(NotifySettings cfg)
    {
        var (raw, status) = await Task.Run(() =>
        {
            var reply = GuardianRelay.TryPartnerSecret(cfg,
                new() { ["op"] = "key-confirm" }, out var code);
            return (reply, code);
        });
        if (raw is null && status != 404)
        {
            GuardianLog.Write("could not confirm the sealed password yet; will try again");
            return;
        }
        AclManager.Unlock(GuardianPaths.PartnerTransfer);
        TryDelete(GuardianPaths.PartnerTransfer);
        GuardianLog.Write("server told this PC has the password; it clears the box and tells the guardian");
    }

    // MARK: retracted list (the false-positive release valve)

    /// <summary>Fetches the retracted-domain list daily. Fail-safe by design: a fetch that fails,
    /// returns something unparseable, or exceeds the hard cap of 500 takes NOTHING away, the
    /// previous file stays.</summary>
    public async Task RefreshRetractedIfDueAsync()
    {
        if (Interlocked.Exchange(ref retractedBusy, 1) == 1) return;
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Daily on success, hourly on failure.
            var stampText = (File.Exists(GuardianPaths.RetractedStamp)
                ? File.ReadAllText(GuardianPaths.RetractedStamp) : "").Trim().Split(' ');
            if (stampText.Length == 2 && long.TryParse(stampText[0], out var when)
                && now - when < (stampText[1] == "ok" ? 86_400 : 3_600)) return;

            var result = "fail";
            try
            {
                var text = await _http.GetStringAsync(RetractedUrl);
                var lines = DomainNormalizer.NormalizeHostsLines(text.Split('\n'));
                var parsed = BlocklistMath.ParseRetracted(lines, RetractedCap);
                if (parsed is null)
                {
                    GuardianLog.Write($"retracted list over the cap of {RetractedCap} -- ignored, previous list kept");
                }
                else
                {
                    result = "ok";
                    var content = string.Join("\n", parsed) + (parsed.Count > 0 ? "\n" : "");
                    var existing = File.Exists(GuardianPaths.Retracted) ? File.ReadAllText(GuardianPaths.Retracted) : "";
                    if (content != existing)
                    {
                        WriteLocked(GuardianPaths.Retracted, content);
                        GuardianLog.Write($"retracted list updated: {parsed.Count} domains");
                    }
                }
            }
            catch (Exception e)
            {
                GuardianLog.Write("retracted list unavailable, keeping the previous one: " + e.Message);
            }
            File.WriteAllText(GuardianPaths.RetractedStamp, $"{now} {result}");
        }
        finally
        {
            Interlocked.Exchange(ref retractedBusy, 0);
        }
    }

    private long removalPolled;               // last removal poll (backoff clock)
    private int removalBusy;                  // non-reentrant: at most one removal pull in flight
    private int pullBusy;                     // non-reentrant: at most one relay pull in flight
    private int retractedBusy;                // non-reentrant: one retracted-list refresh in flight

    /// <summary>When this device may next ask the rest of the account for the password.
    /// In memory on purpose.</summary>
    private DateTimeOffset keyRequestNotBefore;

    private int listsBusy;                    // non-reentrant: one refresh in flight

    /// <summary>Debounced at one daily (or hourly on failure) refresh per the stamp.</summary>
    public async Task RefreshListsIfDueAsync()
    {
        if (Interlocked.Exchange(ref listsBusy, 1) == 1) return;   // non-reentrant
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var stampText = (File.Exists(GuardianPaths.CuratedStamp) ? File.ReadAllText(GuardianPaths.CuratedStamp) : "").Trim().Split(' ');
            if (stampText.Length == 2 && long.TryParse(stampText[0], out var when))
            {
                var window = stampText[1] == "ok" ? 86400L : 3600L;
                if (now - when < window) return;   // not due
            }
            var config = GuardianConfig.Load();
            var ok = await RefreshCuratedInternalAsync(config);
            await RefreshAdListInternalAsync(config);
            File.WriteAllText(GuardianPaths.CuratedStamp, $"{now} {(ok ? "ok" : "fail")}");
            if (ok) _engine.Apply();
        }
        catch (Exception e) { GuardianLog.Write("daily list refresh failed: " + e.Message); }
        finally { Interlocked.Exchange(ref listsBusy, 0); }
    }

    private async Task<bool> RefreshAdListInternalAsync(GuardianConfig config)
    {
        try
        {
            var text = await _http.GetStringAsync(config.AdListUrl);
            var merged = new SortedSet<string>(DomainNormalizer.NormalizeHostsLines(text.Split('\n')), StringComparer.Ordinal);
            WriteLocked(GuardianPaths.AdList, string.Join("\n", merged) + "\n");
            GuardianLog.Write($"ad list refreshed: {merged.Count} entries");
            return true;
        }
        catch (Exception e)
        {
            GuardianLog.Write("ad list fetch failed: " + e.Message);
            // Offline tolerance: keep existing blocklist; create empty only if none ever existed.
            if (!File.Exists(GuardianPaths.AdList)) WriteLocked(GuardianPaths.AdList, "");
            return false;
        }
    }

    /// <summary>The bundled block-page HTML resource is the source of truth; deploy it whenever
    /// the resource is present. The path is inside the SYSTEM-owned protected dirs, so this
    /// must run elevated.</summary>
    private static void DeployStaticAssets()
    {
        try
        {
            var assembly = typeof(GateService).Assembly;
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("blocked.html", StringComparison.OrdinalIgnoreCase));
            if (resourceName is not null)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                using var reader = new StreamReader(stream!);
                WriteLocked(GuardianPaths.BlockPageHtml, reader.ReadToEnd());
            }
        }
        catch (Exception e) { GuardianLog.Write("deploy block page failed: " + e.Message); }

        // DoH resolver list: created only when absent, so a list edited on purpose survives
        // an update.
        if (!File.Exists(GuardianPaths.DohResolvers))
        {
            var bundled = Path.Combine(GuardianPaths.ProgramDir, "doh-resolvers.txt");
            try
            {
                if (File.Exists(bundled)) WriteLocked(GuardianPaths.DohResolvers, File.ReadAllText(bundled));
            }
            catch (Exception e) { GuardianLog.Write("deploy DoH list failed: " + e.Message); }
        }

        // Search-host rewrite maps (safesearch-map.txt / youtube-restrict.txt): the bundled
        // file is the source of truth whenever present, and is deployed when it differs.
        foreach (var (dest, name) in new[]
        {
            (GuardianPaths.SafeSearchMap, "safesearch-map.txt"),
            (GuardianPaths.YouTubeMap, "youtube-restrict.txt"),
        })
        {
            var bundled = Path.Combine(GuardianPaths.ProgramDir, name);
            try
            {
                if (!File.Exists(bundled)) continue;
                var content = File.ReadAllText(bundled);
                if (!File.Exists(dest) || File.ReadAllText(dest) != content) WriteLocked(dest, content);
            }
            catch (Exception e) { GuardianLog.Write("deploy " + name + " failed: " + e.Message); }
        }
    }

    /// <summary>Removes ONLY our hosts block, preserving other lines.</summary>
    private void ClearHostsBlock()
    {
        AclManager.Unlock(GuardianPaths.HostsFile);
        var lines = new List<string>();
        var managed = false;
        foreach (var line in File.ReadAllLines(GuardianPaths.HostsFile))
        {
            if (line == HostsStart) { managed = true; continue; }
            if (line == HostsEnd) { managed = false; continue; }
            if (managed) continue;
            lines.Add(line);
        }
        var text = string.Join("\r\n", lines) + "\r\n";
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.WriteAllText(GuardianPaths.HostsFile, text);
                break;
            }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < 40)
            {
                Thread.Sleep(250);   // scanners can hold the hosts file briefly
            }
            catch (Exception e) { GuardianLog.Write("clear hosts failed: " + e.Message); break; }
        }
    }

    /// <summary>Write a managed file then (re)lock it. The caller must Apply() to refresh the
    /// filter.</summary>
    private static void WriteLocked(string path, string content)
    {
        File.WriteAllText(path, content);
        AclManager.Lock(path);
    }

    /// <summary>touch(path): create only if missing.</summary>
    private static void TouchIfMissing(string path) { if (!File.Exists(path)) File.WriteAllText(path, ""); }

    /// <summary>append_unique(path, line): dedupe case-insensitively.</summary>
    private static void AppendUnique(string path, string line)
    {
        var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        if (!lines.Any(l => l.Trim().Equals(line, StringComparison.OrdinalIgnoreCase)))
        {
            AclManager.Unlock(path);
            lines.Add(line);
            File.WriteAllText(path, string.Join("\n", lines.Where(l => l.Trim().Length > 0)) + "\n");
            AclManager.Lock(path);
        }
    }

    /// <summary>remove_line(path, line): remove case-insensitively matching full lines.</summary>
    private static void RemoveLine(string path, string line)
    {
        if (!File.Exists(path)) return;
        AclManager.Unlock(path);
        var rest = File.ReadAllLines(path).Where(l => !l.Trim().Equals(line, StringComparison.OrdinalIgnoreCase) && l.Trim().Length > 0);
        File.WriteAllText(path, string.Join("\n", rest) + "\n");
        AclManager.Lock(path);
    }

    // MARK: app blocklist file management (same ACL dance as blocked.txt)

    private static void AppendUniqueAppRule(string path, BlockedApp rule)
    {
        var key = AppBlockMath.KeyOf(rule);
        var existing = EnforcementEngine.ReadBlockedAppRules(path);
        if (existing.Any(a => AppBlockMath.KeyOf(a) == key)) return;   // dedupe by the stable key
        AclManager.Unlock(path);
        var lines = existing.Select(AppBlockMath.FormatLine).ToList();
        lines.Add(AppBlockMath.FormatLine(rule));
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
        AclManager.Lock(path);
    }

    private static void RemoveAppRuleByKey(string path, string key)
    {
        if (!File.Exists(path)) return;
        AclManager.Unlock(path);
        var lines = EnforcementEngine.ReadBlockedAppRules(path)
            .Where(a => AppBlockMath.KeyOf(a) != key)
            .Select(AppBlockMath.FormatLine);
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
        AclManager.Lock(path);
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
