using System.Text.Json;

namespace Guardian.Service;

/// <summary>The guardian's remote switches (filter engine, AI-agent blocking), pulled from the
/// relay and kept in state files that the engine reads on its next apply.</summary>
public static class GuardianSettingsSync
{
    public static void PullNow()
    {
        var cfg = GuardianConfig.Load().Notify;
        if (!cfg.RelayEnrolled) return;
        var (status, text) = GuardianRelay.Call(cfg, "settings", new { });
        if (GuardianRelay.Ok(status) && text is not null) Apply(text);
    }

    /// <summary>Writes the reply's `settings` when present; anything else is left as it is.</summary>
    public static void Apply(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object) return;
            if (s.TryGetProperty("engine_mode", out var m) && m.ValueKind == JsonValueKind.String
                && m.GetString() is "dns" or "hosts")
                Write(GuardianPaths.EngineModeRemote, m.GetString()!);
            if (s.TryGetProperty("ai_agents", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False)
                Write(GuardianPaths.AiAgentsState, a.GetBoolean() ? "on" : "off");
        }
        catch (Exception e) { GuardianLog.Write("guardian settings not applied: " + e.Message); }
    }

    private static void Write(string path, string value)
    {
        // Unchanged values are not rewritten, so the file watcher doesn't re-apply for nothing.
        if (File.Exists(path) && File.ReadAllText(path).Trim() == value) return;
        AclManager.Unlock(path);
        File.WriteAllText(path, value + "\n");
        AclManager.Lock(path);
        GuardianLog.Write($"guardian setting {Path.GetFileName(path)} = {value}");
    }
}
