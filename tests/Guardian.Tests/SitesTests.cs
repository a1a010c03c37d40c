/*
 * SitesTests checks pure helpers: domain normalization, blocklist and app-block math, the
 * encrypted-DNS firewall plan, and the safe-search map, plus one live test of AppBlocker ending a
 * real process on Unix. SitesServiceTests drives the service over IPC after a fresh install. It
 * reads the results back from ListSites, ListBlockedApps, the managed block of the hosts file, and
 * files under the fixture's root. Across these tests, adding protection needs no password, while
 * removing or loosening it needs the partner password, and removed items are kept as exceptions so
 * they can be restored.
 */
using System.Diagnostics;
using Guardian.Core;
using Guardian.Core.Ipc;
using Guardian.Service;
using Xunit;

namespace Guardian.Tests;

public sealed class SitesTests
{
    [Theory]
    [InlineData("https://Www.Example.com/path?q=1", "example.com")]
    [InlineData("example.com:8080", "example.com")]
    [InlineData("sub.Example.org.", "sub.example.org")]
    [InlineData("www.www.example.com", "www.example.com")]
    [InlineData("http://user-site.co.uk#top", "user-site.co.uk")]
    [InlineData("localhost", null)]
    [InlineData("not a domain", null)]
    [InlineData("bad_-.com/", null)]
    [InlineData("-bad.com", null)]
    [InlineData("1.2.3.4", null)]
    [InlineData("", null)]
    public void NormalizeUserEntry(string input, string? expected)
        => Assert.Equal(expected, DomainNormalizer.NormalizeUserEntry(input));

    [Fact]
    public void NormalizeHostsLinesDropsCommentsAddressesAndLocalhost()
    {
        // Comments, including trailing ones, are dropped, and so are addresses and localhost
        // names. A stray \r is tolerated, one line can yield several domains, and invalid names
        // are skipped; output is lowercase and keeps the input order.
        string[] lines = ["# a comment", "127.0.0.1 localhost", "0.0.0.0 localhost.localdomain", "0.0.0.0 Ads.Example.net # trailing",
            "plain.example.com\r", "::1 v6.example.com two.example.com", "0.0.0.0 not_valid", ""];
        Assert.Equal(["ads.example.net", "plain.example.com", "v6.example.com", "two.example.com"],
            DomainNormalizer.NormalizeHostsLines(lines));
    }

    [Fact]
    public void MasterIsSortedUnionLessExceptionsAndRetractionsTheUserDidNotAdd()
    {
        // Trace: the union has a, b, c, mine, r and x. x.com is removed as an exception and r.com
        // as a retraction. mine.com is retracted too but stays, because it is in the user-added
        // set. The duplicate a.com appears once, and the result is sorted.
        var master = BlocklistMath.BuildMaster(["c.com", "a.com"], ["mine.com", "b.com"], ["r.com", "x.com", "a.com"],
            ["x.com"], ["r.com", "mine.com"], new HashSet<string> { "mine.com" });
        Assert.Equal(["a.com", "b.com", "c.com", "mine.com"], master);
    }

    [Fact]
    public void LayersSplitContentAndAdsWithExceptionsApplied()
    {
        // Content is a.com, since b.com is excepted. Firewall is ad1.com, since ad2.com is
        // excepted and a.com is already content. When the last argument is false, the firewall
        // layer is empty.
        var on = BlocklistMath.ComputeLayers(["a.com", "b.com"], ["b.com", "ad2.com"], ["ad1.com", "ad2.com", "a.com"], true);
        Assert.Equal(["a.com"], on.CustomContent);
        Assert.Equal(["ad1.com"], on.CustomFirewall);
        Assert.Empty(BlocklistMath.ComputeLayers(["a.com"], [], ["ad1.com"], false).CustomFirewall);
        // Retractions come back sorted and deduplicated. The limit counts distinct names: two
        // distinct names pass the limit of 2, while three give null.
        Assert.Equal(["a.com", "b.com"], BlocklistMath.ParseRetracted(["b.com", "a.com", "b.com"], 2));
        Assert.Null(BlocklistMath.ParseRetracted(["a.com", "b.com", "c.com"], 2));
    }

    [Fact]
    public void AppKeyParsesBackToTheSameKey()
    {
        var byPath = new BlockedApp { Name = "Game", Path = @"C:\Games\game.exe" };
        var bySigner = new BlockedApp { Name = "Tool", Publisher = "Some Vendor Ltd" };
        foreach (var app in new[] { byPath, bySigner })
        {
            // A key parses back into an app with the same key, for both path-based and
            // publisher-based apps.
            var key = AppBlockMath.KeyOf(app);
            Assert.Equal(key, AppBlockMath.KeyOf(AppBlockMath.ParseLine(key)!));
            var line = AppBlockMath.ParseLine(AppBlockMath.FormatLine(app))!;
            Assert.Equal((app.Name, app.Path, app.Publisher), (line.Name, line.Path, line.Publisher));
        }
        // An entry with only a name, or an empty line, parses to null.
        Assert.Null(AppBlockMath.ParseLine("||Name only"));
        Assert.Null(AppBlockMath.ParseLine(""));

        var other = new BlockedApp { Name = "Other", Path = "/opt/other" };
        // other is dropped because it appears in the third list. "Again" shares Game's path, so it
        // collapses into the first entry and keeps Game's name; the result is Game then Tool.
        var enforced = AppBlockMath.BuildEnforced([byPath, other], [new BlockedApp { Name = "Again", Path = byPath.Path }, bySigner], [other]);
        Assert.Equal(["Game", "Tool"], enforced.Select(a => a.Name));
    }

    [Fact]
    public void DohPlanLeavesOwnResolversOpenAndSignsTheSets()
    {
        // EncryptedOnly is the first list sorted and deduplicated; AllTraffic leaves out the
        // addresses in the second list.
        var plan = DohRules.Make(["8.8.8.8", "1.1.1.1", "8.8.8.8"], ["8.8.8.8"]);
        Assert.Equal(["1.1.1.1", "8.8.8.8"], plan.EncryptedOnly);
        Assert.Equal(["1.1.1.1"], plan.AllTraffic);
        // The signature ignores order and duplicates but changes when the second list changes, so
        // it can detect a changed plan.
        Assert.Equal(plan.Signature, DohRules.Make(["1.1.1.1", "8.8.8.8"], ["8.8.8.8", "8.8.8.8"]).Signature);
        Assert.NotEqual(plan.Signature, DohRules.Make(["1.1.1.1", "8.8.8.8"], []).Signature);
    }

    [Fact]
    public void SafeSearchMapReadsHostV4AndOptionalV6()
    {
        // Comments are skipped, hosts are lowercased, and \r is tolerated. The IPv6 address is
        // optional, and a line whose address doesn't parse is dropped, so only 2 entries remain.
        var map = SafeSearchMap.Parse("# engines\nWWW.Google.com 216.239.38.120 2001:4860:4802:32::78\r\nbing.com 204.79.197.220\nbroken.com nowhere\n");
        Assert.Equal(2, map.Count);
        Assert.Equal(("www.google.com", "216.239.38.120", "2001:4860:4802:32::78"), (map[0].Host, map[0].V4?.ToString(), map[0].V6?.ToString()));
        Assert.Null(map[1].V6);
    }

    [Fact]
    public async Task BlockerEndsAProcessWhosePathIsBlocked()
    {
        if (OperatingSystem.IsWindows()) return;   // the copied program below is a Unix one
        var dir = Directory.CreateTempSubdirectory("guardian-app-");
        var exe = Path.Combine(dir.FullName, "sleeper");
        // A private copy means the rule matches only this path, not the system's sleep binary.
        File.Copy("/bin/sleep", exe);
        // Owner read and execute only, which is enough to run the copy and later delete it.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var sleeper = Process.Start(exe, "60");
        try
        {
            using var blocker = new AppBlocker();
            // The rules must be in place before Start. The assertion then allows up to 10 s for
            // the blocker to end the sleeper.
            blocker.UpdateRules([AppIdentity.FromExecutable(exe)]);
            blocker.Start();
            Assert.True(await Task.Run(() => sleeper.WaitForExit(10_000)), "the blocked process was not ended");
        }
        finally
        {
            // Runs even when the assertion fails, so no 60-second sleeper or temp folder is left
            // behind.
            if (!sleeper.HasExited) sleeper.Kill();
            dir.Delete(true);
        }
    }
}

[Collection("service")]
public sealed class SitesServiceTests(ServiceFixture fx)
{
    /// <summary>
    /// Builds a removal request that carries the fixture password unless a different one is given.
    /// </summary>
    private static PartnerDomainRequest Pw(string domain, string pw = ServiceFixture.Password) => new() { Domain = domain, PartnerPassword = pw };

    /// <summary>The lines of the hosts file's managed block.</summary>
    private string[] Block()
    {
        // Splits the hosts text into lines and strips \r so CRLF files compare equal.
        var lines = fx.Hosts().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var start = lines.FindIndex(l => l.Contains("GUARDIAN START"));
        var end = lines.FindIndex(l => l.Contains("GUARDIAN END"));
        Assert.True(start >= 0 && end > start, "no managed block in the hosts file");
        // Returns only the lines strictly between the START and END markers; it fails when either
        // marker is missing or they are out of order.
        return lines[(start + 1)..end].ToArray();
    }

    [Fact]
    public async Task AddSiteNormalizesIntoListAndHostsAndRemovalNeedsThePassword()
    {
        await fx.InstallFreshAsync();
        Assert.True((await fx.Send(IpcCommand.AddSite, new DomainRequest { Domain = "https://Www.Example.com/path" })).Ok);
        // Text that doesn't normalize to a domain is refused.
        Assert.False((await fx.Send(IpcCommand.AddSite, new DomainRequest { Domain = "not a site" })).Ok);
        Assert.Contains("example.com", (await fx.Get<ListSitesResult>(IpcCommand.ListSites)).Blocked);
        Assert.Contains("127.0.0.1 example.com", Block());
        Assert.Contains("127.0.0.1 www.example.com", Block());
        // An entry outside the managed block is still in the hosts file after the install writes
        // its own block.
        Assert.Contains("10.1.2.3 printer.lan", fx.Hosts());

        Assert.False((await fx.Send(IpcCommand.RemoveSite, Pw("example.com", "wrong"))).Ok);
        // Removal needs the right password, and it turns the site into an exception instead of
        // forgetting it, which is what UnremoveSite later undoes.
        Assert.True((await fx.Send(IpcCommand.RemoveSite, Pw("example.com"))).Ok);
        var sites = await fx.Get<ListSitesResult>(IpcCommand.ListSites);
        Assert.Contains("example.com", sites.Exceptions);
        Assert.DoesNotContain("example.com", sites.Blocked);
        Assert.DoesNotContain("127.0.0.1 example.com", Block());

        Assert.True((await fx.Send(IpcCommand.UnremoveSite, Pw("example.com"))).Ok);
        Assert.Contains("127.0.0.1 example.com", Block());
    }

    [Fact]
    public async Task AdBlockAndSafeSearchSwitchTheirHostsLines()
    {
        // The ads list is served before install, so the ad block has content once it is enabled.
        fx.Lists["ads.txt"] = "0.0.0.0 ads.example.net\n";
        await fx.InstallFreshAsync();
        Assert.True((await fx.Send(IpcCommand.SetAdBlock, new SetAdBlockRequest { Enabled = true })).Ok);
        Assert.Contains("0.0.0.0 ads.example.net", Block());
        Assert.True((await fx.Send(IpcCommand.SetAdBlock, new SetAdBlockRequest { Enabled = false })).Ok);
        Assert.DoesNotContain("0.0.0.0 ads.example.net", Block());

        // Turning safe search off without the partner password is refused; turning it back on
        // needs no password.
        Assert.False((await fx.Send(IpcCommand.SetSafeSearch, new SetSafeSearchRequest { Enabled = false })).Ok);
        Assert.True((await fx.Send(IpcCommand.SetSafeSearch, new SetSafeSearchRequest { Enabled = false, PartnerPassword = ServiceFixture.Password })).Ok);
        Assert.DoesNotContain("216.239.38.120 www.google.com", Block());
        Assert.True((await fx.Send(IpcCommand.SetSafeSearch, new SetSafeSearchRequest { Enabled = true })).Ok);
        Assert.Contains("216.239.38.120 www.google.com", Block());
        Assert.Contains("204.79.197.220 www.bing.com", Block());
    }

    [Fact]
    public async Task CuratedListMergesAndOfflineRefreshKeepsTheOldOne()
    {
        fx.Lists["adult.txt"] = "0.0.0.0 adult-one.example\n";
        await fx.InstallFreshAsync();
        Assert.Contains("adult-one.example", (await fx.Get<ListSitesResult>(IpcCommand.ListSites)).Blocked);

        // A bare domain line without an address is also accepted as list content.
        fx.Lists["adult.txt"] = "adult-two.example\n";
        Assert.True((await fx.Send(IpcCommand.RefreshCuratedList)).Ok);
        Assert.Contains("adult-two.example", (await fx.Get<ListSitesResult>(IpcCommand.ListSites)).Blocked);

        fx.Lists.Remove("adult.txt");
        // With the list no longer served, the refresh fails with an "offline" error and leaves the
        // last saved curated list in place.
        var offline = await fx.Send(IpcCommand.RefreshCuratedList);
        Assert.False(offline.Ok);
        Assert.Contains("offline", offline.Error);
        Assert.Contains("adult-two.example", File.ReadAllText(GuardianPaths.CuratedList));
    }

    [Fact]
    public async Task BlockedAppKeyLiftsAndRestoresTheBlock()
    {
        await fx.InstallFreshAsync();
        var app = new BlockedApp { Name = "Game", Path = "/opt/nowhere/game.bin" };
        Assert.True((await fx.Send(IpcCommand.BlockApp, new BlockAppRequest { App = app })).Ok);
        // An app with only a name, and neither path nor publisher, cannot be blocked.
        Assert.False((await fx.Send(IpcCommand.BlockApp, new BlockAppRequest { App = new BlockedApp { Name = "x" } })).Ok);
        // The key shown in the list is what removal and restore identify the app by.
        var key = Assert.Single((await fx.Get<ListBlockedAppsResult>(IpcCommand.ListBlockedApps)).Apps).Key!;

        Assert.False((await fx.Send(IpcCommand.RemoveBlockedApp, new PartnerBlockedAppRequest { Key = key, PartnerPassword = "wrong" })).Ok);
        Assert.True((await fx.Send(IpcCommand.RemoveBlockedApp, new PartnerBlockedAppRequest { Key = key, PartnerPassword = ServiceFixture.Password })).Ok);
        Assert.Empty((await fx.Get<ListBlockedAppsResult>(IpcCommand.ListBlockedApps)).Apps);
        Assert.True((await fx.Send(IpcCommand.UnremoveBlockedApp, new PartnerBlockedAppRequest { Key = key, PartnerPassword = ServiceFixture.Password })).Ok);
        Assert.Equal("Game", Assert.Single((await fx.Get<ListBlockedAppsResult>(IpcCommand.ListBlockedApps)).Apps).Name);
    }

    [Fact]
    public async Task InstallRaisesTheEncryptedDnsFirewall()
    {
        // Deletes the rules file first so the check reads only the rules this install writes.
        File.Delete(Path.Combine(fx.Root, "netsh-rules.txt"));   // rules left by an earlier install
        await fx.InstallFreshAsync();
        Assert.True((await fx.Get<GuardianStatus>(IpcCommand.GetStatus)).DohFirewallActive);
        Assert.Contains("1.1.1.1", File.ReadAllText(Path.Combine(fx.Root, "netsh-rules.txt")));
    }
}
