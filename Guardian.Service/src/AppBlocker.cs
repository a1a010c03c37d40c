using System.Diagnostics;
using Guardian.Core;

namespace Guardian.Service;

/// <summary>
/// Ends running processes that a blocked-app rule names, every two seconds. A rule matches by its
/// executable path (a path without a folder matches the file name anywhere) or by its publisher,
/// where the signer can be read (Windows).
/// </summary>
public sealed class AppBlocker : IDisposable
{
    private static readonly StringComparison PathCase =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private volatile List<BlockedApp> _rules = new List<BlockedApp>();
    private readonly Dictionary<string, string?> _signers = new(StringComparer.OrdinalIgnoreCase);
    private Timer? _timer;
    private int _busy;

    public void Start() => _timer ??= new Timer(_ => Sweep(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));

    public void UpdateRules(List<BlockedApp> rules) => _rules = rules;

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Sweep()
    {
        var rules = _rules;
        if (rules.Count == 0 || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var self = Environment.ProcessId;
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    if (p.Id == self) continue;
                    string? path;
                    try { path = p.MainModule?.FileName; } catch { continue; }   // other users' or exited processes
                    if (string.IsNullOrEmpty(path)) continue;
                    var rule = rules.FirstOrDefault(r => Matches(r, path));
                    if (rule is null) continue;
                    try
                    {
                        p.Kill(entireProcessTree: true);
                        GuardianLog.Write($"blocked app ended: {rule.Name} ({path})");
                    }
                    catch (Exception ex) { GuardianLog.Write($"could not end blocked app {path}: {ex.Message}"); }
                }
            }
        }
        catch (Exception ex) { GuardianLog.Write("app blocker sweep failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private bool Matches(BlockedApp rule, string path)
    {
        if (rule.Path.Length > 0)
        {
            var hasFolder = rule.Path.IndexOfAny(new[] { '/', '\\' }) >= 0;
            var target = hasFolder ? path : Path.GetFileName(path);
            if (string.Equals(rule.Path, target, PathCase)) return true;
        }
        return rule.Publisher is { Length: > 0 } publisher
            && string.Equals(SignerOf(path), publisher, StringComparison.OrdinalIgnoreCase);
    }

    // Reading a signature is slow, so each executable's signer is read once.
    private string? SignerOf(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (!_signers.TryGetValue(path, out var signer))
            _signers[path] = signer = AppIdentity.FromExecutable(path).Publisher;
        return signer;
    }
}
