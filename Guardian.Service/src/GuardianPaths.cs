/*
 * Resolves every path the service uses from two roots. StateDir and HostsFile come from
 * GUARDIAN_STATE_DIR and GUARDIAN_HOSTS_FILE when those are non-empty, and otherwise from the
 * common application data folder and the system directory. Every state path is built from StateDir
 * on each access, as a property rather than a stored value. So changing the variable mid-process,
 * as the block page tests do, moves all of them at once.
 */
namespace Guardian.Service;

/// <summary>
/// Every file the service keeps. GUARDIAN_STATE_DIR and GUARDIAN_HOSTS_FILE, when set, move the
/// state and the hosts file elsewhere, so a test or a run off Windows keeps off the machine's own.
/// </summary>
public static class GuardianPaths
{
    /// <summary>
    /// An empty variable counts as unset, so GUARDIAN_STATE_DIR="" falls back to the Guardian
    /// folder under common application data.
    /// </summary>
    public static string StateDir => Environment.GetEnvironmentVariable("GUARDIAN_STATE_DIR") is { Length: > 0 } dir
        ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Guardian");

    /// <summary>
    /// On Windows, SystemDirectory is the System32 folder, so the default becomes
    /// System32\drivers\etc\hosts, the hosts file Windows name resolution reads.
    /// </summary>
    public static string HostsFile => Environment.GetEnvironmentVariable("GUARDIAN_HOSTS_FILE") is { Length: > 0 } file
        ? file
        : Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>Where the service runs from; the bundled data files lie beside it.</summary>
    public static string ProgramDir => AppContext.BaseDirectory;

    /// <summary>
    /// The CA certificate and key sit in a ca subfolder of the state folder, and the tests read
    /// both back as PEM text.
    /// </summary>
    public static string CaDir => Path.Combine(StateDir, "ca");
    public static string CaCert => Path.Combine(CaDir, "guardian-ca.crt");
    public static string CaKey => Path.Combine(CaDir, "guardian-ca.key");

    // Worker.SetupWatchers watches these five by name.
    public static string MasterList => State("blocklist.md");
    public static string BlockedAppsEnforced => State("blocked-apps.txt");
    public static string Config => State("guardian.conf.json");
    public static string AdBlockState => State("adblock.state");
    public static string AiAgentsState => State("ai-agents.state");

    public static string Additions => State("additions.txt");
    public static string Exceptions => State("exceptions.txt");
    public static string CuratedList => State("curated.txt");
    public static string CuratedStamp => State("curated.stamp");
    public static string AdList => State("adlist.txt");
    public static string UserAdded => State("user-added.txt");
    public static string Retracted => State("retracted.txt");
    public static string RetractedStamp => State("retracted.stamp");
    public static string BlockedAppsAdditions => State("apps.additions.txt");
    public static string AppExceptions => State("apps.exceptions.txt");

    public static string SafeSearchMap => State("safesearch-map.txt");
    public static string YouTubeMap => State("youtube-restrict.txt");
    public static string DohResolvers => State("doh-resolvers.txt");
    public static string BlockPageHtml => State("blocked.html");

    public static string EngineModeRemote => State("engine-mode.remote");
    public static string EngineModeNow => State("engine-mode.now");
    public static string DnsFilterState => State("dns-filter.state");
    public static string DnsOriginal => State("dns-original.txt");
    public static string RedirectedNics => State("dns-redirected-nics.txt");

    public static string PartnerHash => State("password.hash");
    public static string PartnerPending => State("password.pending");
    public static string PendingStash => State("password.pending.bak");
    public static string PartnerLocalOk => State("password.local-ok");
    public static string PartnerTransfer => State("password.transfer.json");
    public static string RecoveryHash => State("recovery.hash");
    public static string UnlockRequest => State("unlock.request");
    public static string PausedUntil => State("paused.until");
    public static string RemovalState => State("removal.state.json");
    public static string RemovalActed => State("removal.acted");

    /// <summary>
    /// The log follows StateDir too, so a test that moves StateDir reads its own log, as
    /// ABusyPortIsLoggedAndSkipped does.
    /// </summary>
    public static string Log => State("guardian.log");
    /// <summary>
    /// MessageLog reads and appends this file under its own lock.
    /// </summary>
    public static string Messages => State("messages.txt");
    public static string Outbox => State("outbox.json");
    public static string NotifyThrottle => State("notify-throttle.json");

    private static string State(string name) => Path.Combine(StateDir, name);
}
