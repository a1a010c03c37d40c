namespace Guardian.Service;

public static class GuardianLog
{
    private static readonly object Gate = new();

    /// <summary>Appends a time-stamped line to the log in StateDir. Never throws: logging must
    /// not stop a job, and after an uninstall the folder is gone on purpose.</summary>
    public static void Write(string text)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(GuardianPaths.Log, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {text}{Environment.NewLine}");
        }
        catch { }
    }
}
