/*
 * Keeps an append-only alert log under one process-wide lock. Append stamps each message with
 * local time and turns its line breaks into spaces, so one alert stays one line. Read returns the
 * non-empty lines, or an empty list when the file is missing or unreadable.
 */
namespace Guardian.Service;

/// <summary>One line for every alert queued for the partners, shown in the Messages tab.</summary>
public static class MessageLog
{
    private static readonly object Gate = new();

    public static List<string> Read()
    {
        try
        {
            lock (Gate)
                return File.Exists(GuardianPaths.Messages)
                    ? File.ReadAllLines(GuardianPaths.Messages).Where(l => l.Length > 0).ToList()
                    : new List<string>();
        }
        catch { return new List<string>(); }
    }

    internal static void Append(string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(GuardianPaths.Messages, $"{DateTime.Now:yyyy-MM-dd HH:mm}  {message.ReplaceLineEndings(" ")}\n");
        }
        catch (Exception e) { GuardianLog.Write("message log append failed: " + e.Message); }
    }
}
