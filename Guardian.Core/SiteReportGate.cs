namespace Guardian.Core;

/// <summary>Tidies the free-text note that goes with a reported site before it leaves the device.</summary>
public static class SiteReportGate
{
    public const int MaxNote = 500;

    /// <summary>Control characters removed, trimmed, capped at MaxNote.</summary>
    public static string CleanNote(string note)
    {
        var clean = new string((note ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length > MaxNote ? clean[..MaxNote] : clean;
    }
}
