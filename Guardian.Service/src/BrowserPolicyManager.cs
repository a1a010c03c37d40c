using Microsoft.Win32;

namespace Guardian.Service;

/// <summary>
/// Browser policies under HKLM\SOFTWARE\Policies: in-browser secure DNS (DoH) off, because it
/// would bypass the DNS filter and the hosts file, and the companion extension force-installed.
/// Registry only: off Windows every call changes nothing and IsDohDisabled reports false.
/// </summary>
public static class BrowserPolicyManager
{
    // Chrome and Edge read the same policy names, each under its own key.
    static readonly string[] ChromiumKeys = new[] { @"SOFTWARE\Policies\Google\Chrome", @"SOFTWARE\Policies\Microsoft\Edge" };
    const string FirefoxDohKey = @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS";
    const string ForceList = "ExtensionInstallForcelist";

    public static void ApplyDohOff()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            foreach (var path in ChromiumKeys)
            {
                using var key = Registry.LocalMachine.CreateSubKey(path);
                key.SetValue("DnsOverHttpsMode", "off", RegistryValueKind.String);
            }
            if (GuardianConfig.Load().ConfigureFirefox)
            {
                using var ff = Registry.LocalMachine.CreateSubKey(FirefoxDohKey);
                ff.SetValue("Enabled", 0, RegistryValueKind.DWord);
                ff.SetValue("Locked", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception e) { GuardianLog.Write("browser DoH policy failed: " + e.Message); }
    }

    public static void ApplyExtensionForceInstall(string? id, string? url)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(url)) return;
        try
        {
            var entry = id + ";" + url;
            foreach (var path in ChromiumKeys)
            {
                using var key = Registry.LocalMachine.CreateSubKey(path + @"\" + ForceList);
                var names = key.GetValueNames();
                var present = false;
                foreach (var n in names) present |= key.GetValue(n) as string == entry;
                if (present) continue;
                // The list's values are numbered 1, 2, …: take the first free number, so entries
                // that someone else set stay.
                var free = Enumerable.Range(1, names.Length + 1).First(i => !names.Contains(i.ToString()));
                key.SetValue(free.ToString(), entry, RegistryValueKind.String);
            }
        }
        catch (Exception e) { GuardianLog.Write("extension force-install policy failed: " + e.Message); }
    }

    public static void Remove()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var id = GuardianConfig.Load().ExtensionChromiumId;
            foreach (var path in ChromiumKeys)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path, writable: true))
                    key?.DeleteValue("DnsOverHttpsMode", throwOnMissingValue: false);
                if (string.IsNullOrWhiteSpace(id)) continue;
                using var list = Registry.LocalMachine.OpenSubKey(path + @"\" + ForceList, writable: true);
                foreach (var name in list?.GetValueNames() ?? Array.Empty<string>())
                    if (list!.GetValue(name) is string v && v.StartsWith(id + ";", StringComparison.Ordinal))
                        list.DeleteValue(name, throwOnMissingValue: false);
            }
            Registry.LocalMachine.DeleteSubKeyTree(FirefoxDohKey, throwOnMissingSubKey: false);
        }
        catch (Exception e) { GuardianLog.Write("browser policy removal failed: " + e.Message); }
    }

    /// <summary>True when Chrome's and Edge's policies read back "off", and Firefox's too when it is configured.</summary>
    public static bool IsDohDisabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            foreach (var path in ChromiumKeys)
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key?.GetValue("DnsOverHttpsMode") as string != "off") return false;
            }
            if (GuardianConfig.Load().ConfigureFirefox)
            {
                using var ff = Registry.LocalMachine.OpenSubKey(FirefoxDohKey);
                if (ff?.GetValue("Enabled") is not 0) return false;
            }
            return true;
        }
        catch { return false; }
    }
}
