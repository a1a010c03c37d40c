/*
 * Plain settable property bags for one status snapshot: GuardianStatus holds flags, counts and
 * modes, and nests an UnlockState plus an optional PauseStatus and RemovalRequestInfo.
 */
namespace Guardian.Core.Ipc;

/// <summary>The snapshot GateService.Status builds for the window and the page.</summary>
public sealed class GuardianStatus
{
    public bool Installed { get; set; }
    public string Version { get; set; } = "";
    public bool ServiceRunning { get; set; }
    public bool HostsApplied { get; set; }
    public int BlockedDomainCount { get; set; }
    public bool AdBlockEnabled { get; set; }
    public bool SafeSearchEnabled { get; set; }
    public bool YouTubeCommentsOn { get; set; }
    public bool NotifyConfigured { get; set; }
    public bool RelayEnrolled { get; set; }
    public bool PasswordPending { get; set; }
    public string? LocalEntryUntil { get; set; }
    public bool DohFirewallActive { get; set; }
    public bool CaTrusted { get; set; }
    public EngineMode Mode { get; set; }
    public bool DnsRedirected { get; set; }
    public string WebsiteFilterState { get; set; } = "off";
    /// <summary>
    /// This flag is nullable, unlike the others. When written with IpcJson.Options, a null here is
    /// left out of the JSON rather than sent as null, and so is a null Pause, RemovalRequest or
    /// LocalEntryUntil.
    /// </summary>
    public bool? AiAgentsBlocked { get; set; }
    public PauseStatus? Pause { get; set; }
    public RemovalRequestInfo? RemovalRequest { get; set; }
    public bool BrowserDohDisabled { get; set; }
    public int BlockedAppCount { get; set; }
    public GuardianMode AccountabilityMode { get; set; }
    public List<RelayPartner> RelayPartners { get; set; } = new();
    /// <summary>
    /// Unlock starts as a new object, so a fresh snapshot never has a null Unlock. Its Phase is
    /// then the enum's default and MinutesRemaining is zero.
    /// </summary>
    public UnlockState Unlock { get; set; } = new();
}

public sealed class UnlockState
{
    public UnlockPhase Phase { get; set; }
    public int MinutesRemaining { get; set; }
}

public sealed class PauseStatus
{
    public string StartUtc { get; set; } = "";
    public string EndUtc { get; set; } = "";
}
