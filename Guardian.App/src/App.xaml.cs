using System.IO;
using System.Windows;

namespace Guardian.App;

public partial class App : Application
{
    /// <summary>Appends a failure to the app's log under LocalApplicationData\Guardian. Never throws:
    /// every caller is already handling an error.</summary>
    public static void Log(string where, Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Guardian");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "app.log"), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {where}: {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
