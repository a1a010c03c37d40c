/*
 * Keeps Windows outbound firewall block rules for encrypted-DNS servers, all sharing one rule
 * name, by running netsh. EnsureFromStateFile reads resolver addresses from a state file, builds a
 * plan with DohRules.Make, and calls Apply only when the stamp file's signature differs from the
 * plan or no rule of that name shows. Apply deletes every rule of that name, adds new ones in
 * batches, then writes the stamp. The stamp file is the state that later calls check to see what
 * was applied.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Guardian.Core;

namespace Guardian.Service;

public static partial class FirewallManager
{
    const string RuleName = "Guardian DoH Block";

    [GeneratedRegex(@"^\s*(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})")]
    private static partial Regex LeadingIPv4();

    public static List<string> ParseResolvers(string fileContents)
    {
        var result = new List<string>();
        foreach (var line in fileContents.Split('\n'))
        {
            var m = LeadingIPv4().Match(line);
            if (m.Success) result.Add(m.Groups[1].Value);
        }
        return result;
    }

    static string AppliedStamp => Path.Combine(GuardianPaths.StateDir, "doh-firewall.applied");

    public static bool Apply(DohRules.Plan plan)
    {
        // Starting from no rules of this name means a re-apply replaces the old set rather than
        // adding to it.
        Remove();
        // With no encrypted-only servers, no rules are added, even if AllTraffic has entries.
        // Since Remove has already run, the old rules and the stamp are gone too.
        if (plan.EncryptedOnly.Count == 0) return false;
        bool ok = false, all = true;
        // Encrypted-DNS servers: block the HTTPS and DNS-over-TLS ports.
        foreach (var chunk in Chunk(plan.EncryptedOnly.ToList(), 200))
        {
            var ips = string.Join(",", chunk);
            foreach (var proto in new[] { "TCP", "UDP" })
            {
                int code = Netsh("advfirewall", "firewall", "add", "rule", $"name={RuleName}",
                                 "dir=out", "action=block", $"protocol={proto}",
                                 "remoteport=443,853", $"remoteip={ips}");
                // Success means at least one rule was added. The stamp carries the signature only
                // when every chunk was, so a failed one is added again on the next pass; a
                // partial stamp still lets a pause remove what was added.
                ok |= code == 0;
                all &= code == 0;
            }
        }
        // These servers are blocked for all traffic, on every port.
        foreach (var chunk in Chunk(plan.AllTraffic.ToList(), 200))
        {
            int code = Netsh("advfirewall", "firewall", "add", "rule", $"name={RuleName}",
                             "dir=out", "action=block", "protocol=any",
                             $"remoteip={string.Join(",", chunk)}");
            ok |= code == 0;
            all &= code == 0;
        }
        if (ok)
        {
            // Counts the servers whose plain DNS stays allowed. For example, 50 encrypted-only
            // servers and 47 all-traffic servers give 3.
            var courtesy = plan.EncryptedOnly.Count - plan.AllTraffic.Count;
            GuardianLog.Write($"encrypted-DNS firewall rules applied ({plan.EncryptedOnly.Count} servers; plain DNS allowed to {courtesy} this PC uses)");
            try { File.WriteAllText(AppliedStamp, all ? plan.Signature : ""); } catch { }
        }
        return ok;
    }

    public static void Remove()
    {
        Netsh("advfirewall", "firewall", "delete", "rule", $"name={RuleName}");
        try { File.Delete(AppliedStamp); } catch { }
    }

    public static bool IsActive()
    {
        try
        {
            var psi = NetshInfo("advfirewall", "firewall", "show", "rule", $"name={RuleName}");
            using var p = Process.Start(psi);
            if (p is null) return false;
            var output = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000);
            // Both a zero exit code and the rule name in the output are needed. A failed start or
            // an exception counts as inactive, which triggers a re-apply.
            return p.ExitCode == 0 && output.Contains(RuleName);
        }
        catch { return false; }
    }

    /// <summary>Called when protection pauses: drop the rules now instead of at the next resolver change.</summary>
    public static void RemoveIfApplied()
    {
        // The stamp exists only after an Apply that added at least one rule, so without it there
        // is nothing to remove.
        if (!File.Exists(AppliedStamp)) return;
        Remove();
        GuardianLog.Write("encrypted-DNS firewall rules removed (paused)");
    }

    public static bool EnsureFromStateFile(IEnumerable<string> ownResolvers)
    {
        if (!File.Exists(GuardianPaths.DohResolvers)) return false;
        var resolvers = ParseResolvers(File.ReadAllText(GuardianPaths.DohResolvers));
        var plan = DohRules.Make(resolvers, ownResolvers);
        // Re-apply whenever the set changed or the rules are gone.
        var stamp = "";
        try { stamp = File.Exists(AppliedStamp) ? File.ReadAllText(AppliedStamp) : ""; } catch { }
        if (stamp == plan.Signature && IsActive()) return true;
        return Apply(plan);
    }

    static IEnumerable<List<string>> Chunk(List<string> src, int size)
    {
        // Splits the addresses into batches of at most 200. For example, 450 addresses become
        // batches of 200, 200 and 50.
        for (int i = 0; i < src.Count; i += size)
            yield return src.GetRange(i, Math.Min(size, src.Count - i));
    }

    static int Netsh(params string[] args)
    {
        try
        {
            using var p = Process.Start(NetshInfo(args));
            if (p is null) return -1;
            // Both pipes are drained before waiting, so netsh cannot stall on a full buffer. If
            // netsh is still running after 15 seconds, reading ExitCode throws, and the catch
            // returns -1.
            p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            return p.ExitCode;
        }
        catch (Exception ex) { GuardianLog.Write("netsh failed: " + ex.Message); return -1; }
    }

    static ProcessStartInfo NetshInfo(params string[] args)
    {
        var psi = new ProcessStartInfo("netsh") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList passes each argument separately, so "name=Guardian DoH Block" reaches netsh
        // as one argument, spaces included.
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }
}
