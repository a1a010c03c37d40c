namespace Guardian.Core;

public enum UpdateDecision { None, Optional, Forced }

/// <summary>Compares this build's version code with the release feed.</summary>
public static class UpdateChecker
{
    public static UpdateDecision Decide(int? current, ReleaseInfo info)
    {
        if (current is not { } code) return UpdateDecision.None;
        // Below the minimum the feed still supports, this build must not keep running as is.
        if (info.MinSupportedCode is { } min && code < min) return UpdateDecision.Forced;
        return info.VersionCode > code ? UpdateDecision.Optional : UpdateDecision.None;
    }
}
