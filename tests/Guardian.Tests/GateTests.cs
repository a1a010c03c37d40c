using Guardian.Core;
using Guardian.Core.Ipc;
using Guardian.Service;
using Xunit;

namespace Guardian.Tests;

/// <summary>Install, the partner password, unlock and uninstall, sent as the classic window sends them.</summary>
[Collection("service")]
public sealed class GateTests(ServiceFixture fx)
{
    const string Pw = ServiceFixture.Password;

    [Fact]
    public async Task FreshInstallArmsEverythingAndReturnsTheRecoveryCodeOnce()
    {
        var reply = await fx.InstallFreshAsync(s => { s.CoolingOffHours = 6; s.Mode = GuardianMode.HonorGuard; s.EnableHttpsBlockPage = true; });
        var code = reply.Data!.Value.GetProperty("message").GetString()!;
        Assert.Matches("^[A-Z2-9]{4}(-[A-Z2-9]{4}){3}$", code);
        Assert.True((await fx.Get<BoolMessageResult>(IpcCommand.VerifyPartner, new PartnerPasswordRequest { PartnerPassword = Pw })).Value);

        var config = GuardianConfig.Load();
        Assert.Equal(6, config.DelayHours);
        Assert.Equal(GuardianMode.HonorGuard, config.AccountabilityMode);
        Assert.True(config.EnableHttpsBlockPage);
        foreach (var file in new[] { GuardianPaths.MasterList, GuardianPaths.Exceptions, GuardianPaths.BlockedAppsEnforced,
                     GuardianPaths.BlockPageHtml, GuardianPaths.SafeSearchMap, GuardianPaths.DohResolvers, GuardianPaths.RecoveryHash })
            Assert.True(File.Exists(file), file);
        Assert.True((await fx.Get<GuardianStatus>(IpcCommand.GetStatus)).HostsApplied);

        // A second install needs the password, and a right one keeps the original cooling-off.
        var wrong = await fx.Send(IpcCommand.Install, new InstallRequest { Settings = new() { CoolingOffHours = 1 }, PartnerPassword = "nope" });
        Assert.Contains("incorrect partner password", wrong.Error);
        var again = await fx.Get<BoolMessageResult>(IpcCommand.Install, new InstallRequest { Settings = new() { CoolingOffHours = 1 }, PartnerPassword = Pw });
        Assert.Null(again.Message);
        Assert.Equal(6, GuardianConfig.Load().DelayHours);
    }

    [Fact]
    public async Task RemoteGuardianInstallWaitsForThePassword()
    {
        await fx.InstallFreshAsync(s => s.RemoteGuardian = true);
        Assert.Matches("^[0-9a-f]{32}$", File.ReadAllText(GuardianPaths.PartnerPending).Trim());
        Assert.False(File.Exists(GuardianPaths.PartnerHash));
        var status = await fx.Get<GuardianStatus>(IpcCommand.GetStatus);
        Assert.True(status.Installed);
        Assert.True(status.PasswordPending);
        // Typing a password here needs the guardian's leave first.
        var here = await fx.Send(IpcCommand.SetPasswordHere, new LocalPasswordRequest { Password = "long enough", DelayHours = 4 });
        Assert.False(here.Ok);
    }

    [Fact]
    public async Task ChangePasswordChecksTheCurrentOne()
    {
        await fx.InstallFreshAsync();
        Assert.False((await fx.Send(IpcCommand.ChangePassword, new ChangePasswordRequest { Current = "nope", New = "second-pass" })).Ok);
        Assert.True((await fx.Send(IpcCommand.ChangePassword, new ChangePasswordRequest { Current = Pw, New = "second-pass" })).Ok);
        Assert.False((await fx.Get<BoolMessageResult>(IpcCommand.VerifyPartner, new PartnerPasswordRequest { PartnerPassword = Pw })).Value);
        Assert.True((await fx.Get<BoolMessageResult>(IpcCommand.VerifyPartner, new PartnerPasswordRequest { PartnerPassword = "second-pass" })).Value);
    }

    [Fact]
    public async Task UnlockCoolsOffCountsDownAndCancels()
    {
        await fx.InstallFreshAsync();
        var wrong = await fx.Get<UnlockState>(IpcCommand.RequestUnlock, new PartnerPasswordRequest { PartnerPassword = "nope" });
        Assert.Equal(UnlockPhase.None, wrong.Phase);

        var state = await fx.Get<UnlockState>(IpcCommand.RequestUnlock, new PartnerPasswordRequest { PartnerPassword = Pw });
        Assert.Equal(UnlockPhase.Cooling, state.Phase);
        Assert.Equal(24 * 60, state.MinutesRemaining);

        RequestedHoursAgo(23.5);
        Assert.Equal(30, (await fx.Get<UnlockState>(IpcCommand.UnlockStatus)).MinutesRemaining);
        RequestedHoursAgo(24);
        Assert.Equal(UnlockPhase.Mature, (await fx.Get<UnlockState>(IpcCommand.UnlockStatus)).Phase);

        Assert.False((await fx.Send(IpcCommand.CancelUnlock, new PartnerPasswordRequest { PartnerPassword = "nope" })).Ok);
        Assert.True((await fx.Send(IpcCommand.CancelUnlock, new PartnerPasswordRequest { PartnerPassword = Pw })).Ok);
        Assert.Equal(UnlockPhase.None, (await fx.Get<GuardianStatus>(IpcCommand.GetStatus)).Unlock.Phase);
    }

    [Fact]
    public async Task UninstallWaitsForTheMatureUnlockAndRemovesEverything()
    {
        await fx.InstallFreshAsync();
        var none = await fx.Send(IpcCommand.Uninstall, new PartnerPasswordRequest { PartnerPassword = Pw });
        Assert.Contains("no unlock pending", none.Error);
        await fx.Send(IpcCommand.RequestUnlock, new PartnerPasswordRequest { PartnerPassword = Pw });
        var cooling = await fx.Send(IpcCommand.Uninstall, new PartnerPasswordRequest { PartnerPassword = Pw });
        Assert.Contains("cooling-off not elapsed", cooling.Error);

        RequestedHoursAgo(25);
        Assert.False((await fx.Send(IpcCommand.Uninstall, new PartnerPasswordRequest { PartnerPassword = "nope" })).Ok);
        Assert.True((await fx.Send(IpcCommand.Uninstall, new PartnerPasswordRequest { PartnerPassword = Pw })).Ok);
        AssertRemoved();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task EmergencyUninstallTakesThePasswordOrTheRecoveryCode(bool byCode)
    {
        var reply = await fx.InstallFreshAsync();
        var code = reply.Data!.Value.GetProperty("message").GetString()!;
        var typed = byCode ? " " + code.ToLowerInvariant().Replace("-", " ") : Pw;
        Assert.False((await fx.Send(IpcCommand.EmergencyUninstall, new EmergencyUninstallRequest { Secret = "WRONG-CODE" })).Ok);
        Assert.True((await fx.Send(IpcCommand.EmergencyUninstall, new EmergencyUninstallRequest { Secret = typed })).Ok);
        AssertRemoved();
    }

    [Fact]
    public async Task SwitchesChangeWhatStatusReports()
    {
        await fx.InstallFreshAsync();
        Assert.True((await fx.Send(IpcCommand.SetMode, new SetModeRequest { Mode = GuardianMode.HonorGuard })).Ok);
        Assert.True((await fx.Send(IpcCommand.SetYouTubeComments, new SetYouTubeCommentsRequest { On = false })).Ok);
        var comments = await fx.Send(IpcCommand.SetYouTubeComments, new SetYouTubeCommentsRequest { On = true, PartnerPassword = "nope" });
        Assert.Contains("needs the partner password", comments.Error);
        Assert.True((await fx.Send(IpcCommand.SetAdBlock, new SetAdBlockRequest { Enabled = true })).Ok);
        var off = await fx.Send(IpcCommand.SetSafeSearch, new SetSafeSearchRequest { Enabled = false, PartnerPassword = "nope" });
        Assert.Contains("needs the partner password", off.Error);
        var status = await fx.Get<GuardianStatus>(IpcCommand.GetStatus);
        Assert.Equal(GuardianMode.HonorGuard, status.AccountabilityMode);
        Assert.False(status.YouTubeCommentsOn);
        Assert.True(status.AdBlockEnabled);
        Assert.True(status.SafeSearchEnabled);

        Assert.True((await fx.Send(IpcCommand.SetSafeSearch, new SetSafeSearchRequest { Enabled = false, PartnerPassword = Pw })).Ok);
        Assert.False((await fx.Get<GuardianStatus>(IpcCommand.GetStatus)).SafeSearchEnabled);
        // Turning it back on is never gated.
        Assert.True((await fx.Send(IpcCommand.SetSafeSearch, new SetSafeSearchRequest { Enabled = true })).Ok);
        Assert.True((await fx.Send(IpcCommand.SetYouTubeComments, new SetYouTubeCommentsRequest { On = true, PartnerPassword = Pw })).Ok);
    }

    [Fact]
    public void PartnerSecretRoundTripsAndRefusesMalformedFiles()
    {
        var secret = PartnerSecret.Make("pw", "0123abcd");
        Assert.Equal(PartnerSecret.Digest("pw", "0123abcd"), secret.Hash);
        var back = PartnerSecret.FromFileContents(secret.FileContents + "\n")!;
        Assert.True(back.Verify("pw"));
        Assert.False(back.Verify("pw "));
        Assert.NotEqual(secret.Hash, PartnerSecret.Make("pw").Hash);
        Assert.Null(PartnerSecret.FromFileContents("salt-only"));
        Assert.Null(PartnerSecret.FromFileContents("salt:ABCDEF"));
    }

    [Fact]
    public void RecoveryCodesAvoidLookAlikesAndNormalize()
    {
        var code = RecoveryCode.Generate(4, 4);
        Assert.Matches("^[A-HJKMNP-Z2-9]{4}(-[A-HJKMNP-Z2-9]{4}){3}$", code);
        Assert.Equal("ABCD2345", RecoveryCode.Normalize(" abcd-23 45 "));
    }

    private static void RequestedHoursAgo(double hours)
        => File.WriteAllText(GuardianPaths.UnlockRequest,
            DateTimeOffset.UtcNow.AddHours(-hours).ToUnixTimeSeconds().ToString());

    private void AssertRemoved()
    {
        Assert.False(Directory.Exists(GuardianPaths.StateDir));
        var hosts = fx.Hosts();
        Assert.DoesNotContain("GUARDIAN", hosts);
        Assert.Contains("10.1.2.3 printer.lan", hosts);
    }
}
