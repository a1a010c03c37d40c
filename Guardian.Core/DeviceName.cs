using Microsoft.Win32;

namespace Guardian.Core;

public static class DeviceName
{
    /// <summary>The computer's model where Windows gives one, else the machine name.</summary>
    public static string Model()
    {
        try
        {
            if (OperatingSystem.IsWindows()
                && Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) is string model
                && model.Trim().Length > 0)
                return model.Trim();
        }
        catch { }
        return Environment.MachineName;
    }
}
