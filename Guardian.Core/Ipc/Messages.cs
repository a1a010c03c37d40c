/*
 * Request and result shapes carried as IPC payloads, each a settable property bag. Strings and
 * lists start empty, so a member left out of incoming JSON reads back as empty rather than null.
 * Members typed nullable stay null and are dropped when written with IpcJson.Options. Requests
 * that change protection carry a PartnerPassword beside their own fields.
 */
namespace Guardian.Core.Ipc;

// Requests and results, with the members that PipeServer, MainWindow and UiBridge set and read.

public sealed class IsInstalledResult
{
    public bool Installed { get; set; }
    public string Version { get; set; } = "";
}

public sealed class InstallSettings
{
    /// <summary>
    /// A payload that omits this keeps the initializer, so the cooling-off is 24 hours. Any value
    /// that is sent replaces it, zero included.
    /// </summary>
    public int CoolingOffHours { get; set; } = 24;
    public bool EnableHttpsBlockPage { get; set; }
    public bool ConfigureFirefox { get; set; }
    public List<BlockCategory> Categories { get; set; } = new();
    public GuardianMode Mode { get; set; }
    /// <summary>The guardian sets the password from the relay; none is typed here.</summary>
    public bool RemoteGuardian { get; set; }
}

public sealed class InstallRequest
{
    public InstallSettings Settings { get; set; } = new();
    /// <summary>
    /// The password is empty by default. With RemoteGuardian set, no password is typed here, so the
    /// request can arrive with this still empty.
    /// </summary>
    public string PartnerPassword { get; set; } = "";
}

public sealed class BoolMessageResult
{
    public bool Value { get; set; }
    public string? Message { get; set; }
}

public sealed class DomainRequest
{
    public string Domain { get; set; } = "";
}

public sealed class ListSitesResult
{
    public List<string> Blocked { get; set; } = new();
    public List<string> Exceptions { get; set; } = new();
}

public sealed class BlockAppRequest
{
    /// <summary>
    /// App starts as a new BlockedApp, so the request never holds a null app when the payload
    /// leaves it out.
    /// </summary>
    public BlockedApp App { get; set; } = new();
}

public sealed class ListBlockedAppsResult
{
    public List<BlockedApp> Apps { get; set; } = new();
}

public sealed class PartnerBlockedAppRequest
{
    public string Key { get; set; } = "";
    public string PartnerPassword { get; set; } = "";
}

public sealed class SetModeRequest
{
    public GuardianMode Mode { get; set; }
}

public sealed class SetAdBlockRequest
{
    public bool Enabled { get; set; }
}

public sealed class SetYouTubeCommentsRequest
{
    public bool On { get; set; }
    public string PartnerPassword { get; set; } = "";
}

public sealed class SetSafeSearchRequest
{
    public bool Enabled { get; set; }
    public string PartnerPassword { get; set; } = "";
}

public sealed class SetNotifyRequest
{
    public NotifySettings Settings { get; set; } = new();
    public string PartnerPassword { get; set; } = "";
}

public sealed class PartnerPasswordRequest
{
    public string PartnerPassword { get; set; } = "";
}

public sealed class ReportSiteRequest
{
    public string Domain { get; set; } = "";
    /// <summary>
    /// Note is null when none was given, and it is then left out of the JSON on write.
    /// </summary>
    public string? Note { get; set; }
}

public sealed class EnrollRelayRequest
{
    public string Label { get; set; } = "";
    public List<string> PartnerEmails { get; set; } = new();
    public string PartnerPassword { get; set; } = "";
    /// <summary>The signed-in account's token; UiBridge puts it in, never the page.</summary>
    public string? UserToken { get; set; }
}

public sealed class EnrollRelayResult
{
    public bool Enrolled { get; set; }
    public List<string> VerificationSentTo { get; set; } = new();
    public string? Message { get; set; }
}

public sealed class MessageLogResult
{
    public List<string> Messages { get; set; } = new();
}

public sealed class RemovalAskRequest
{
    /// <summary>
    /// Kind is a free string here; nothing in this type limits its values.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Reason { get; set; } = "";
}

public sealed class ClaimDeviceRequest
{
    public string UserToken { get; set; } = "";
}

public sealed class LocalPasswordRequest
{
    public string Password { get; set; } = "";
    /// <summary>
    /// DelayHours is zero when the payload omits it, since this int has no initializer.
    /// </summary>
    public int DelayHours { get; set; }
}

public sealed class ChangePasswordRequest
{
    public string Current { get; set; } = "";
    public string New { get; set; } = "";
}

public sealed class PartnerDomainRequest
{
    public string Domain { get; set; } = "";
    public string PartnerPassword { get; set; } = "";
}

public sealed class EmergencyUninstallRequest
{
    /// <summary>
    /// Secret defaults to empty like the other strings, so a missing member and an empty one look
    /// the same to the reader.
    /// </summary>
    public string Secret { get; set; } = "";
}
