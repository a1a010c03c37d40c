using System.Diagnostics;

namespace Guardian.Service;

/// <summary>
/// Locks the files the service enforces from: SYSTEM keeps full control, everyone else may only
/// read. Windows ACLs, set through icacls; elsewhere there are none, so both calls do nothing.
/// </summary>
public static class AclManager
{
    public static void Lock(string path)
        => Icacls(path, "/inheritance:r", "/grant:r", "*S-1-5-18:(F)", "*S-1-1-0:(R)");

    /// <summary>Puts the inherited rights back, so the service (or an uninstall) can write again.</summary>
    public static void Unlock(string path)
        => Icacls(path, "/reset");

    private static void Icacls(string path, params string[] args)
    {
        if (!OperatingSystem.IsWindows() || !(File.Exists(path) || Directory.Exists(path))) return;
        try
        {
            var psi = new ProcessStartInfo("icacls") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add(path);
            foreach (var a in args) psi.ArgumentList.Add(a);
            if (Directory.Exists(path)) psi.ArgumentList.Add("/T");
            using var p = Process.Start(psi);
            if (p is null) return;
            p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
        }
        catch (Exception ex) { GuardianLog.Write("icacls failed: " + ex.Message); }
    }
}
