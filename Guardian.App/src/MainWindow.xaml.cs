/*
 * Lets a user drive a separate Guardian background service from a WPF window through a single pipe
 * client. On load, and after every action, RefreshAsync reads the service status and updates the
 * logo, the status text, the toggles and relay text, then reloads the site, app and message lists.
 * Each button handler builds a request from the form, sends one IpcCommand, shows the outcome in
 * the toast line and usually refreshes. Two suppression flags are shared between the refresh code
 * and the toggle handlers, so toggles set from loaded status are not sent back to the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Guardian.Core;
using Guardian.Core.Ipc;
using Microsoft.Win32;

namespace Guardian.App;

public partial class MainWindow : Window
{
    // Wired to the ad-blocker checkbox's Checked/Unchecked; set while refreshing
    // the toggle's state programmatically so that doesn't fire OnAdBlockChanged
    // and immediately re-apply what was just loaded.
    private bool _suppressAdToggle;
    /// <summary>
    /// One client instance is shared by every handler and loader, so every IPC call in the window
    /// goes through it.
    /// </summary>
    private readonly PipeClient _client = new();

    public MainWindow()
    {
        InitializeComponent();
        // Refresh runs first so the window shows status before the update check starts; the update
        // task is discarded, not awaited, so the handler does not wait for it.
        Loaded += async (_, _) =>
        {
            await RefreshAsync();
            _ = new Updater().CheckOnLaunchAsync();
        };
    }

    /// <summary>
    /// Any exception from RefreshCoreAsync, including one from LoadSitesAsync, is logged and ends
    /// here with the problem logo. Callers can await this from async void handlers without an
    /// unobserved throw.
    /// </summary>
    private async Task RefreshAsync()
    {
        try { await RefreshCoreAsync(); }
        catch (Exception ex)
        {
            App.Log("RefreshAsync", ex);
            SetState("guardian-problem");
            try { StatusText.Text = "Could not refresh: " + ex.Message; } catch { }
        }
    }

    // Change the logo to reflect current state (falls back silently if missing).
    private void SetState(string name)
    {
        try { StatusLogo.Source = new System.Windows.Media.Imaging.BitmapImage(
            new Uri($"pack://application:,,,/Assets/{name}.png")); } catch { }
    }

    private async Task RefreshCoreAsync()
    {
        // When the service is down, the method returns before any other request, so lists, toggles
        // and relay text keep their earlier values.
        bool up = await _client.IsServiceUpAsync();
        ServiceBadge.Text = up ? "  •  service running" : "  •  service NOT reachable (install it first)";
        if (!up)
        {
            SetState("guardian-offline");
            StatusText.Text = "The GuardianService isn't reachable. Run installer\\install-dev.ps1 as Administrator to register and start it.";
            return;
        }

        // A failed reply or an ok reply with no body both end here with the problem logo, and the
        // lists are not reloaded.
        var (ok, status, err) = await _client.SendAsync<GuardianStatus>(IpcCommand.GetStatus);
        if (!ok || status is null)
        {
            SetState("guardian-problem");
            StatusText.Text = "Could not read status: " + err;
            return;
        }

        SetState(status.Installed ? "guardian-online" : "guardian-offline");
        // Any phase other than Cooling or Mature, None included, reads as fully locked.
        string unlockText = status.Unlock.Phase switch
        {
            UnlockPhase.Cooling => $"unlock pending — {status.Unlock.MinutesRemaining} min remaining",
            UnlockPhase.Mature => "unlock MATURED — uninstall permitted",
            _ => "fully locked",
        };

        string engine = status.Mode == EngineMode.Dns
            ? $"DNS proxy ({(status.DnsRedirected ? "system DNS redirected" : "not redirected")})"
            : "hosts file";

        // The Honor Guard tab is only shown in Honor Guard mode.
        HonorGuardTab.Visibility = status.AccountabilityMode == GuardianMode.HonorGuard
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Builds the whole five-line summary in one assignment, replacing any earlier error text.
        StatusText.Text =
            $"Installed: {status.Installed}    Version: {status.Version}    Mode: {status.AccountabilityMode}\n" +
            $"Engine: {engine}    Blocked domains: {status.BlockedDomainCount}    Blocked apps: {status.BlockedAppCount}\n" +
            $"Ad blocker: {(status.AdBlockEnabled ? "ON" : "off")}    SafeSearch: {(status.SafeSearchEnabled ? "ON" : "off")}    Alerts: {(status.NotifyConfigured ? "configured" : "off")}    DoH firewall: {(status.DohFirewallActive ? "active" : "off")}    CA trusted: {status.CaTrusted}\n" +
            $"Browser Secure DNS (DoH): {(status.BrowserDohDisabled ? "disabled (enforced)" : "NOT disabled")}\n" +
            $"Unlock: {unlockText}";

        // Each flag is raised before IsChecked is assigned and lowered right after, so the
        // Checked/Unchecked handlers fired by the assignment return early and nothing is sent
        // back.
        _suppressAdToggle = true;
        AdBlockToggle.IsChecked = status.AdBlockEnabled;
        _suppressAdToggle = false;
        _suppressSafeSearchToggle = true;
        SafeSearchToggle.IsChecked = status.SafeSearchEnabled;
        _suppressSafeSearchToggle = false;
        // This overwrites RelayStatus on every successful refresh.
        RelayStatus.Text = status.RelayEnrolled
            ? "Enrolled ✓ — this device sends alerts through the Guardian relay."
            : "Not enrolled yet. Add a partner email and click Enroll.";

        // The loads run one after another. LoadSitesAsync has no catch of its own, so a failure
        // there skips the two later loads; the other two log and keep their old items.
        await LoadSitesAsync();
        await LoadBlockedAppsAsync();
        await LoadMessagesAsync();
    }

    private async Task LoadBlockedAppsAsync()
    {
        try
        {
            // On failure or an empty body, the feed keeps its previous items.
            var (ok, res, _) = await _client.SendAsync<ListBlockedAppsResult>(IpcCommand.ListBlockedApps);
            if (ok && res is not null) BlockedAppsFeed.ItemsSource = res.Apps;
        }
        catch (Exception ex) { App.Log("LoadBlockedAppsAsync", ex); }
    }

    private async Task LoadSitesAsync()
    {
        // On a failed reply, both lists keep what they showed before.
        var (ok, res, _) = await _client.SendAsync<ListSitesResult>(IpcCommand.ListSites);
        if (!ok || res is null) return;
        // Only the blocked list is capped; the exception list is bound in full.
        BlockedList.ItemsSource = Capped(res.Blocked);
        ExceptionList.ItemsSource = res.Exceptions;
    }

    // MaxListItems rows renders at real blocklist scale without flooding the
    // dispatcher; the IPC payload carries the full list.
    private const int MaxListItems = 500;
    /// <summary>
    /// For 500 or fewer items, the same list is returned. For 1,234 items, the result holds the
    /// first 500 plus one trailer row, "… +734 more (all enforced)", so 501 rows in all.
    /// </summary>
    private static List<string> Capped(List<string> items) =>
        items.Count <= MaxListItems
            ? items
            : new List<string>(items.GetRange(0, MaxListItems)) { $"… +{items.Count - MaxListItems:N0} more (all enforced)" };

    /// <summary>
    /// Every handler reports its outcome through this single toast line; each message replaces the
    /// last.
    /// </summary>
    private void Show(string message) => Toast.Text = message;

    /// <summary>
    /// A reply with Ok false still triggers a refresh, so the window shows the service's real
    /// state. An exception from the send, for example an unreachable service, is shown without
    /// refreshing.
    /// </summary>
    private async Task RunAsync(Func<Task<IpcResponse>> action, string okMessage)
    {
        try
        {
            var response = await action();
            Show(response.Ok ? okMessage : "Error: " + response.Error);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Show("Error: " + ex.Message);
        }
    }

    private async void OnRefresh(object s, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>
    /// The status line is refreshed afterwards through RunAsync.
    /// </summary>
    private async void OnRefreshCurated(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.RefreshCuratedList), "Curated lists refreshed.");

    private async void OnInstall(object s, RoutedEventArgs e)
    {
        // Input such as "abc" or "-1" is rejected here before any request is built; "0" passes.
        if (!int.TryParse(CoolingHours.Text, out int hours) || hours < 0)
        {
            Show("Cooling-off hours must be a non-negative number.");
            return;
        }

        // The categories are copied into a new list, so the settings object does not share the
        // DefaultsOn collection.
        var settings = new InstallSettings
        {
            CoolingOffHours = hours,
            EnableHttpsBlockPage = EnableHttps.IsChecked == true,
            ConfigureFirefox = ConfigureFirefox.IsChecked == true,
            Categories = new List<BlockCategory>(BlockCategoryExtensions.DefaultsOn),
            // Mode follows the wizard's radio choice; Honor Guard only when explicitly selected.
            Mode = ModeGuard.IsChecked == true ? GuardianMode.HonorGuard : GuardianMode.Partner,
        };

        var req = new InstallRequest { Settings = settings, PartnerPassword = InstallPw.Password };
        // The finally below clears InstallPw whether the send succeeds, fails or throws; the
        // validation return above leaves it filled.
        try
        {
            // On success, the reply's Message is expected to carry the recovery code.
            var (ok, msgResult, error) = await _client.SendAsync<BoolMessageResult>(IpcCommand.Install, req);
            if (!ok) { Show("Error: " + error); return; }
            Show("Install / settings applied.");
            // The service returns the recovery code with the install result; show it once.
            var code = msgResult?.Message;
            // The dialog is modal, so the refresh only runs after the user dismisses it; an empty
            // or missing message shows no dialog.
            if (!string.IsNullOrEmpty(code))
                System.Windows.MessageBox.Show(
                    "EMERGENCY RECOVERY CODE — shown ONCE. Write it down and store it safely.\n\n"
                    + "    " + code
                    + "\n\nThe accountability partner should keep this. It allows an immediate "
                    + "uninstall (no cooling-off) if the password is ever lost or Guardian truly "
                    + "must be removed.",
                    "Guardian recovery code", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshAsync();
        }
        catch (Exception ex) { Show("Error: " + ex.Message); }
        finally { InstallPw.Clear(); }
    }

    private async void OnEmergencyUninstall(object s, RoutedEventArgs e)
    {
        var confirm = System.Windows.MessageBox.Show(
            "Immediately and fully remove Guardian, skipping the cooling-off window?\n\n" +
            "This works with the partner password OR the recovery code, and cannot be undone.",
            "Emergency uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Closing the dialog or choosing No sends nothing.
        if (confirm != MessageBoxResult.Yes) return;
        // The same Secret field accepts either the partner password or the recovery code; the
        // service decides which it is.
        await RunAsync(() => _client.SendAsync(IpcCommand.EmergencyUninstall,
            new EmergencyUninstallRequest { Secret = EmergencySecret.Password }),
            "Emergency uninstall authorized — Guardian is removing itself. No further prompts.");
        // RunAsync catches its own errors, so the secret box is cleared after success, failure or
        // an exception alike.
        EmergencySecret.Clear();
    }

    private async void OnAddSite(object s, RoutedEventArgs e)
    {
        // Blank input is ignored silently; other text is sent exactly as typed, without trimming.
        if (string.IsNullOrWhiteSpace(AddDomain.Text)) return;
        await RunAsync(() => _client.SendAsync(IpcCommand.AddSite, new DomainRequest { Domain = AddDomain.Text }),
            "Blocked: " + AddDomain.Text);
        // The box is cleared even when the service rejected the domain.
        AddDomain.Clear();
    }

    private async void OnPickAppToBlock(object s, RoutedEventArgs e)
    {
        // The user points at the program's executable directly.
        var dlg = new OpenFileDialog
        {
            Title = "Choose an app to block",
            Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            CheckFileExists = true,
        };
        // Cancelling the dialog sends nothing.
        if (dlg.ShowDialog(this) != true) return;

        // The chosen path is turned into an identity, and its Name is used in the success toast.
        var app = AppIdentity.FromExecutable(dlg.FileName);
        await RunAsync(() => _client.SendAsync(IpcCommand.BlockApp, new BlockAppRequest { App = app }),
            "Blocked app: " + app.Name);
    }

    // Lift or restore an app block by its key; both send the partner password.
    private async void OnRemoveApp(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.RemoveBlockedApp,
            new PartnerBlockedAppRequest { Key = PartnerAppKey.Text.Trim(), PartnerPassword = PartnerPw.Password }),
            "App block lifted.");

    /// <summary>
    /// Uses the same trimmed key and partner password as OnRemoveApp.
    /// </summary>
    private async void OnUnremoveApp(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.UnremoveBlockedApp,
            new PartnerBlockedAppRequest { Key = PartnerAppKey.Text.Trim(), PartnerPassword = PartnerPw.Password }),
            "App re-blocked.");

    // Signs in to Honor Guard; the password box is cleared afterwards.
    private async void OnGuardSignIn(object s, RoutedEventArgs e)
    {
        GuardStatus.Text = "Signing in…";
        try
        {
            // The tuple's second element is the error text shown on failure.
            var (ok, error, _) = await AccountClient.Shared.SignInAsync(GuardEmail.Text.Trim(), GuardPassword.Password);
            // If Current is null after a successful sign-in, the text ends at "Signed in as ".
            GuardStatus.Text = ok ? "Signed in as " + AccountClient.Shared.Current?.Email : error;
        }
        catch (Exception ex)
        {
            GuardStatus.Text = "Sign-in error: " + ex.Message;
        }
        finally
        {
            // Runs on every path, so the password never stays in the box after an attempt.
            GuardPassword.Clear();
        }
    }

    // Quick access to the ad-blocking toggle.
    private async void OnAdBlockChanged(object s, RoutedEventArgs e)
    {
        // True only while RefreshCoreAsync is setting the toggle from loaded status.
        if (_suppressAdToggle) return;
        // IsChecked is nullable; "== true" maps the indeterminate null state to off.
        bool enabled = AdBlockToggle.IsChecked == true;
        // The refresh inside RunAsync resets the toggle to the service's reported state, so a
        // rejected change is visually undone.
        await RunAsync(
            () => _client.SendAsync(IpcCommand.SetAdBlock, new SetAdBlockRequest { Enabled = enabled }),
            "Ad blocker " + (enabled ? "ON" : "off") + ".");
    }

    /// <summary>
    /// Plays the same role for SafeSearchToggle that _suppressAdToggle plays for the ad-blocker
    /// toggle.
    /// </summary>
    private bool _suppressSafeSearchToggle;

    // Quick access to forced SafeSearch — sends the partner password along with
    // the change.
    private async void OnSafeSearchChanged(object s, RoutedEventArgs e)
    {
        if (_suppressSafeSearchToggle) return;
        // A null IsChecked is treated as a request to disable.
        bool enabled = SafeSearchToggle.IsChecked == true;
        await RunAsync(
            () => _client.SendAsync(IpcCommand.SetSafeSearch,
                new SetSafeSearchRequest { Enabled = enabled, PartnerPassword = PartnerPw.Password }),
            enabled ? "SafeSearch enforced." : "SafeSearch disabled.");
    }

    /// <summary>
    /// The domain is sent untrimmed, and the toast text is built from the same box before the send.
    /// </summary>
    private async void OnRemoveSite(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.RemoveSite,
            new PartnerDomainRequest { Domain = PartnerDomain.Text, PartnerPassword = PartnerPw.Password }),
            "Unblocked: " + PartnerDomain.Text);

    /// <summary>
    /// Mirrors OnRemoveSite with the same domain and password fields.
    /// </summary>
    private async void OnUnremoveSite(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.UnremoveSite,
            new PartnerDomainRequest { Domain = PartnerDomain.Text, PartnerPassword = PartnerPw.Password }),
            "Re-blocked: " + PartnerDomain.Text);

    // Requests an unlock, and reports back immediately if the partner password
    // was wrong (so a typo can't be mistaken for a started cooling-off window).
    private async void OnRequestUnlock(object s, RoutedEventArgs e)
    {
        // No RunAsync here: the generic result-discarding path would lose the one
        // status this action has to report — that the password was wrong, so no
        // cooling-off window was started. Say so explicitly.
        // An unreachable service throws, as in RunAsync; an ok reply without a body is an error.
        try
        {
            var (ok, state, error) = await _client.SendAsync<UnlockState>(
                IpcCommand.RequestUnlock, new PartnerPasswordRequest { PartnerPassword = PartnerPw.Password });
            // A null error from the service falls back to a fixed text, so the toast is never just
            // "Error: ".
            if (!ok || state is null) { Show("Error: " + (error ?? "no reply from the service")); return; }
            // A reply with Phase None means nothing started, which is read as a wrong password. A
            // reply with Phase Cooling and 90 minutes left shows "Unlock requested. 90 min until
            // uninstall is permitted."
            Show(state.Phase == UnlockPhase.None
                ? "Incorrect password — no unlock started."
                : $"Unlock requested. {state.MinutesRemaining} min until uninstall is permitted.");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Show("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Authorized by the same partner password box used for the other partner actions.
    /// </summary>
    private async void OnCancelUnlock(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.CancelUnlock,
            new PartnerPasswordRequest { PartnerPassword = PartnerPw.Password }), "Pending unlock cancelled.");

    private async void OnUninstall(object s, RoutedEventArgs e)
    {
        var confirm = System.Windows.MessageBox.Show(
            "This clears enforcement (hosts block, DoH firewall, CA trust). It only succeeds if the cooling-off window has elapsed. Continue?",
            "Uninstall Guardian", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Only Yes continues; the service still decides whether the unlock has matured.
        if (confirm != MessageBoxResult.Yes) return;
        // Uninstall only succeeds once the unlock has matured. Before that the service's
        // error is shown through RunAsync.
        await RunAsync(() => _client.SendAsync(IpcCommand.Uninstall, new PartnerPasswordRequest { PartnerPassword = PartnerPw.Password }),
            "Uninstall authorized. Run installer\\uninstall-dev.ps1 to remove the service.");
    }

    private async void OnChangePassword(object s, RoutedEventArgs e)
    {
        // PartnerPw supplies the current password and NewPw the replacement.
        await RunAsync(() => _client.SendAsync(IpcCommand.ChangePassword, new ChangePasswordRequest { Current = PartnerPw.Password, New = NewPw.Password }), "Partner password changed.");
        // Only NewPw is cleared; PartnerPw keeps its value for later partner actions.
        NewPw.Clear();
    }

    /// <summary>
    /// Blank text fields become null through TrimOrNull. The port falls back to 587 when it is
    /// blank, non-numeric, zero or negative: "abc" gives 587, while "465" gives 465.
    /// </summary>
    private NotifySettings ReadNotifyForm() => new()
    {
        PartnerLabel = TrimOrNull(NotifyLabel.Text),
        WebhookUrl = TrimOrNull(NotifyWebhook.Text),
        SmtpHost = TrimOrNull(NotifySmtpHost.Text),
        SmtpPort = int.TryParse(NotifySmtpPort.Text, out var p) && p > 0 ? p : 587,
        SmtpUseSsl = NotifySmtpSsl.IsChecked == true,
        SmtpUsername = TrimOrNull(NotifySmtpUser.Text),
        SmtpPassword = TrimOrNull(NotifySmtpPass.Password),
        EmailFrom = TrimOrNull(NotifyEmailFrom.Text),
        EmailTo = TrimOrNull(NotifyEmailTo.Text),
    };

    /// <summary>
    /// The form is read when the lambda runs, inside RunAsync, and the action is authorized by
    /// NotifyPw rather than PartnerPw.
    /// </summary>
    private async void OnSaveNotify(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.SetNotify,
            new SetNotifyRequest { Settings = ReadNotifyForm(), PartnerPassword = NotifyPw.Password }),
            "Notification settings saved (a test alert was sent if a channel is configured).");

    /// <summary>
    /// Sends only the password; the service uses whatever channel settings it already holds.
    /// </summary>
    private async void OnTestNotify(object s, RoutedEventArgs e)
        => await RunAsync(() => _client.SendAsync(IpcCommand.TestNotify,
            new PartnerPasswordRequest { PartnerPassword = NotifyPw.Password }), "Test alert sent — check the partner's inbox.");

    private async void OnEnrollRelay(object s, RoutedEventArgs e)
    {
        var emails = (NotifyRelayEmails.Text ?? "")
            .Split(new[] { ',', ';', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Contains('@')).Distinct().ToList();
        // Both checks run locally, so a request is only sent with at least one address and a
        // non-empty password.
        if (emails.Count == 0)
        {
            Show("Enter at least one partner email.");
            return;
        }
        if (string.IsNullOrEmpty(NotifyPw.Password))
        {
            Show("Enter the partner password to authorize enrollment.");
            return;
        }

        // No RunAsync discard here: it would swallow the verification destination
        // the user has to see.
        try
        {
            // A null label is sent as an empty string rather than null.
            var (ok, res, error) = await _client.SendAsync<EnrollRelayResult>(IpcCommand.EnrollRelay,
                new EnrollRelayRequest { PartnerPassword = NotifyPw.Password, Label = NotifyRelayLabel.Text?.Trim() ?? "", PartnerEmails = emails });
            if (!ok) { Show("Error: " + error); return; }
            // Falls back to a fixed text when the reply has no body or message.
            Show(res?.Message ?? "Device enrolled.");
            // The pattern matches only a non-null list with at least one entry.
            RelayStatus.Text = res?.VerificationSentTo is { Count: > 0 } sent
                ? "Enrolled ✓ — verification email sent to " + string.Join(", ", sent)
                  + ". Alerts start once the partner clicks the link."
                : "Enrolled ✓.";
            await RefreshAsync();
        }
        catch (Exception ex) { Show("Error: " + ex.Message); }
    }

    /// <summary>
    /// Reloads only the message feed, without a full status refresh.
    /// </summary>
    private async void OnRefreshMessages(object s, RoutedEventArgs e) => await LoadMessagesAsync();

    private async Task LoadMessagesAsync()
    {
        try
        {
            var (ok, res, _) = await _client.SendAsync<MessageLogResult>(IpcCommand.ListMessages);
            // On failure, the feed keeps its previous messages.
            if (ok && res is not null) MessagesFeed.ItemsSource = res.Messages;
        }
        catch (Exception ex) { App.Log("LoadMessagesAsync", ex); }
    }

    /// <summary>
    /// Null, "" and "   " all give null; " smtp.example " gives "smtp.example".
    /// </summary>
    internal static string TrimOrNull(string t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();
}
