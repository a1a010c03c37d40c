using System.Text.Json;
using Guardian.Core;
using Guardian.Core.Ipc;

namespace Guardian.Service;

/// <summary>The service's settings, kept as JSON at GuardianPaths.Config.</summary>
public sealed class GuardianConfig
{
    private static readonly JsonSerializerOptions Json = new(IpcJson.Options) { WriteIndented = true };

    /// <summary>The cooling-off window before an unlock matures.</summary>
    public int DelayHours { get; set; } = 24;
    public List<BlockCategory> Categories { get; set; } = new(BlockCategoryExtensions.DefaultsOn);
    public bool ConfigureFirefox { get; set; }
    public bool EnableHttpsBlockPage { get; set; }
    public GuardianMode AccountabilityMode { get; set; }
    public EngineMode Mode { get; set; } = EngineMode.Hosts;
    /// <summary>Resolvers the DNS filter forwards to when none can be read live.</summary>
    public List<string> UpstreamDns { get; set; } = new();
    public string? ExtensionChromiumId { get; set; }
    public string? ExtensionUpdateUrl { get; set; }
    public bool SafeSearch { get; set; } = true;
    public bool SafeSearchChosen { get; set; }
    public bool YouTubeRestricted { get; set; }
    public NotifySettings Notify { get; set; } = new();

    /// <summary>Where the category lists are fetched from: one file a category.</summary>
    public string ListBaseUrl { get; set; } = "https://blocklists.example/storage/v1/object/public/blocklists/";
    public string AdListUrl { get; set; } = "https://blocklists.example/storage/v1/object/public/blocklists/ads.txt";

    /// <summary>One block-list URL per chosen category.</summary>
    public IEnumerable<string> CuratedUrls() => Categories.Distinct().Select(c => ListBaseUrl + c.ListFile());

    /// <summary>The saved settings, or the defaults when the file is missing or unreadable.</summary>
    public static GuardianConfig Load()
    {
        try
        {
            if (File.Exists(GuardianPaths.Config))
                return JsonSerializer.Deserialize<GuardianConfig>(File.ReadAllText(GuardianPaths.Config), Json) ?? new();
        }
        catch (Exception e) { GuardianLog.Write("config unreadable, using defaults: " + e.Message); }
        return new GuardianConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(GuardianPaths.StateDir);
        // Written beside and moved over, so a Load on another thread never reads a half-written
        // file as "unreadable" and hands back the defaults.
        lock (SaveGate)
        {
            File.WriteAllText(GuardianPaths.Config + ".tmp", JsonSerializer.Serialize(this, Json));
            File.Move(GuardianPaths.Config + ".tmp", GuardianPaths.Config, overwrite: true);
        }
    }

    private static readonly object SaveGate = new();

    /// <summary>Load, change, save: the config file is SYSTEM-owned, so it is unlocked around the write.</summary>
    public static void Update(Action<GuardianConfig> change)
    {
        var config = Load();
        change(config);
        AclManager.Unlock(GuardianPaths.Config);
        config.Save();
        AclManager.Lock(GuardianPaths.Config);
    }
}
