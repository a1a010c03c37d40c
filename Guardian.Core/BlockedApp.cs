namespace Guardian.Core;

/// <summary>An app to block: matched by its executable path or its signer.</summary>
public sealed class BlockedApp
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Publisher { get; set; }
    /// <summary>Filled for display by ListBlockedApps; the text a partner types to lift the block.</summary>
    public string? Key { get; set; }
}
