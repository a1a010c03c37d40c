namespace Guardian.Core;

/// <summary>A guardian-approved pause, stored as <c>start end</c> in Unix seconds. It starts
/// after the waiting period, so a pause can't be used to slip out of protection at once.</summary>
public sealed class PauseWindow
{
    public long Start { get; }
    public long End { get; }
    public string FileContents => $"{Start} {End}";

    private PauseWindow(long start, long end) { Start = start; End = end; }

    /// <summary>Null unless 1 to 720 hours.</summary>
    public static PauseWindow? Make(long now, int hours, int delayHours)
    {
        if (hours is < 1 or > 720) return null;
        var start = now + delayHours * 3600L;
        return new PauseWindow(start, start + hours * 3600L);
    }

    /// <summary>Null for anything but two Unix times.</summary>
    public static PauseWindow? Parse(string text)
    {
        var parts = (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !long.TryParse(parts[0], out var start)
            || !long.TryParse(parts[1], out var end)) return null;
        return new PauseWindow(start, end);
    }

    public bool IsRunning(long now) => now >= Start && now < End;
    public bool HasEnded(long now) => now >= End;
}
