using System.Diagnostics;

namespace Guardian.Service;

/// <summary>
/// Keeps the service hard to stop: Windows restarts it when it dies, and a deleted
/// password.pending comes back from a stashed copy. sc.exe calls; off Windows they do nothing.
/// </summary>
public static class SelfDefense
{
    const string ServiceName = "GuardianService";

    public static void EnsureArmed()
    {
        if (GateService.AuthorizedUninstallInProgress) return;
        Sc("failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/5000");
        try
        {
            if (File.Exists(GuardianPaths.PartnerPending))
                File.Copy(GuardianPaths.PartnerPending, GuardianPaths.PendingStash, overwrite: true);
            else if (File.Exists(GuardianPaths.PendingStash))
            {
                File.Copy(GuardianPaths.PendingStash, GuardianPaths.PartnerPending);
                AclManager.Lock(GuardianPaths.PartnerPending);
                GuardianLog.Write("password.pending was deleted; put back");
            }
        }
        catch (Exception e) { GuardianLog.Write("pending stash failed: " + e.Message); }
    }

    /// <summary>Drops the restart-on-failure policy before an authorized removal.</summary>
    public static void Disarm() => Sc("failure", ServiceName, "reset=", "0", "actions=", "");

    /// <summary>The pending salt was used up on purpose, so it must not come back.</summary>
    public static void DropStashedPending()
    {
        try { if (File.Exists(GuardianPaths.PendingStash)) File.Delete(GuardianPaths.PendingStash); } catch { }
    }

    /// <summary>Once the service has stopped, deletes it and its program folder.</summary>
    public static void ScheduleSelfRemoval()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var dir = GuardianPaths.ProgramDir.TrimEnd('\\');
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c timeout /t 5 /nobreak & sc.exe stop {ServiceName} & timeout /t 5 /nobreak & sc.exe delete {ServiceName} & rmdir /s /q \"{dir}\"")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception e) { GuardianLog.Write("self-removal failed: " + e.Message); }
    }

    private static void Sc(params string[] args)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var psi = new ProcessStartInfo("sc.exe") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return;
            p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
        }
        catch (Exception e) { GuardianLog.Write("sc.exe failed: " + e.Message); }
    }
}
