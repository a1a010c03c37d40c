/*
 * Defines the wire envelope: a caller sends an IpcRequest naming one IpcCommand with an optional
 * JSON payload, and gets back an IpcResponse whose Ok flag says whether Data or Error applies.
 * Payload and Data stay as JsonElement, so each command binds its own message type later.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Ipc;

public static class Protocol
{
    /// <summary>The pipe both programs open: the service's PipeServer and the app's PipeClient.</summary>
    public const string PipeName = "app.bradeno.guardian.pipe";
}

public static class IpcJson
{
    /// <summary>camelCase on the wire (the page reads it), enums as their names, nulls left out.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>Exactly the commands PipeServer dispatches.</summary>
public enum IpcCommand
{
    /// <summary>
    /// With JsonStringEnumConverter these names are what go on the wire, so renaming a member
    /// changes what the other side must send.
    /// </summary>
    Ping, GetStatus, GetInstalled, Install, AddSite, ListSites, BlockApp, ListBlockedApps,
    RemoveBlockedApp, UnremoveBlockedApp, SetMode, RefreshCuratedList, SetAdBlock,
    SetYouTubeComments, SetSafeSearch, SetNotify, TestNotify, ReportSite, EnrollRelay,
    ListMessages, VerifyPartner, RequestRemoval, CancelRemovalRequest, ResumeProtection,
    ClaimDevice, SetPasswordHere, ChangePassword, RemoveSite, UnremoveSite, RequestUnlock,
    UnlockStatus, CancelUnlock, Uninstall, EmergencyUninstall,
}

public sealed class IpcRequest
{
    public IpcCommand Command { get; set; }
    public JsonElement? Payload { get; set; }
}

public sealed class IpcResponse
{
    public bool Ok { get; set; }
    public JsonElement? Data { get; set; }
    public string? Error { get; set; }

    public static IpcResponse Success(object? data = null) => new()
    {
        Ok = true,
        Data = data is null ? null : JsonSerializer.SerializeToElement(data, IpcJson.Options),
    };

    public static IpcResponse Fail(string? error) => new() { Ok = false, Error = error };
}
