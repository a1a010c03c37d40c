namespace Guardian.Core;

public enum UnlockPhase { None, Cooling, Mature }

/// <summary>How websites are blocked: the hosts file, or the service's own DNS filter.</summary>
public enum EngineMode { Hosts, Dns }

public enum GuardianMode { Partner, HonorGuard }

/// <summary>A curated block list each.</summary>
public enum BlockCategory { Adult, Gambling, SocialMedia }

public static class BlockCategoryExtensions
{
    /// <summary>The categories a fresh install blocks.</summary>
    public static readonly IReadOnlyList<BlockCategory> DefaultsOn = new[] { BlockCategory.Adult, BlockCategory.Gambling };

    /// <summary>The list's file name on the list host.</summary>
    public static string ListFile(this BlockCategory category) => category.ToString().ToLowerInvariant() + ".txt";
}
