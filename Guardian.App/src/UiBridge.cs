using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Guardian.Core;
using Guardian.Core.Ipc;
using Microsoft.Web.WebView2.Core;

namespace Guardian.App;

/// <summary>
/// Carries the UI page's numbered messages - request {id, command, payload},
/// reply {id, ok, data, error} - to the protection service and back. Commands prefixed
/// "host:" are handled here instead: the account, the circle, pairing, and the block-an-app
/// picker, which opens the OS file dialog and hands the chosen exe to the service.
/// </summary>
public sealed class UiBridge
{
    private readonly CoreWebView2 _core;
    private readonly Window _owner;
    private readonly PipeClient _pipe = new PipeClient();

    public UiBridge(CoreWebView2 core, Window owner)
    {
        _core = core; _owner = owner;
        _core.WebMessageReceived += OnMessage;
    }

    /// <summary>
    /// async void because it is an event handler; every failure has to end in the catch blocks
    /// below, since nothing awaits this method and an escaped exception would not reach the page.
    /// </summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var id = 0;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A missing "id" becomes 0, and replies still go out under it; a non-integer "id"
            // throws inside the try, so the reply also goes to id 0.
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            var name = root.TryGetProperty("command", out var cmd) ? cmd.GetString() ?? "" : "";
            // Clone detaches the payload from the document disposed when this method returns; the
            // awaits below outlive it. An explicit JSON null is treated the same as an absent
            // payload.
            JsonElement? payload = root.TryGetProperty("payload", out var p) && p.ValueKind != JsonValueKind.Null
                ? p.Clone() : null;

            // A card the app handles itself - sign in, sign out, the picker.
            if (name.StartsWith("host:", StringComparison.Ordinal))
            {
                // The five-character "host:" prefix is cut off, so "host:pickApp" arrives as
                // "pickApp".
                await HandleHostAsync(id, name[5..], payload);
                return;
            }

            // Matching is case-sensitive, so "enroll" is rejected where "Enroll" is accepted.
            if (!Enum.TryParse<IpcCommand>(name, ignoreCase: false, out var command))
            {
                Reply(id, false, error: $"unknown command: {name}");
                return;
            }

            // A card that asks the protection service a question it doesn't answer yet is said
            // plainly, not handed a transport error it can't read.
            if (NotYetServed.TryGetValue(command, out var pending))
            {
                Reply(id, false, error: pending);
                return;
            }

            // This machine's login token goes along with an enrollment request - the UI doesn't
            // hold it.
            if (command == IpcCommand.EnrollRelay)
            {
                // Any userToken the page put in the payload is replaced here, so the service only
                // ever sees this machine's token.
                payload = await WithUserTokenAsync(payload);
            }

            var resp = await _pipe.SendAsync(command, payload);
            Reply(id, resp.Ok, resp.Data, resp.Error);
        }
        catch (TimeoutException)
        {
            // Caught before the general handler so a stalled pipe reads as a plain sentence rather
            // than the exception text.
            Reply(id, false, error: "The Guardian protection service is not responding.");
        }
        catch (Exception ex)
        {
            App.Log("UiBridge", ex);
            // The page always gets a reply with its id, so its pending request settles instead of
            // waiting forever.
            Reply(id, false, error: ex.Message);
        }
    }

    /// <summary>Commands the service doesn't answer yet - asking in the app should say so,
    /// never leave the screen hanging.</summary>
    private static readonly Dictionary<IpcCommand, string> NotYetServed = new()
    {
    };

    private async Task HandleHostAsync(int id, string what, JsonElement? payload)
    {
        switch (what)
        {
            case "machineName":
                Reply(id, true, JsonSerializer.SerializeToElement(DeviceName.Model()));
                break;
            case "version":
                Reply(id, true, JsonSerializer.SerializeToElement(Updater.CurrentVersionCode?.ToString() ?? "dev"));
                break;
            case "pickApp":
                // The OS file dialog picks the exe to block.
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose an app to block",
                    Filter = "Programs (*.exe)|*.exe",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    CheckFileExists = true,
                };
                // Passing the owner makes the dialog modal to the main window.
                if (dialog.ShowDialog(_owner) == true)
                {
                    var app = AppIdentity.FromExecutable(dialog.FileName);
                    var resp = await _pipe.SendAsync(
                        IpcCommand.BlockApp,
                        JsonSerializer.SerializeToElement(new BlockAppRequest { App = app }, IpcJson.Options));
                    Reply(id, resp.Ok, resp.Data, resp.Error);
                }
                else
                {
                    // Cancelling the dialog is reported as success with no data, not as an error.
                    Reply(id, true);
                }
                break;
            case "openLink":
                // A page that links out.
                var url = payload is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("url", out var u)
                    ? u.GetString()
                    : null;
                // Only Guardian's own pages - this command doesn't take a free URL.
                if (url is null || !url.StartsWith("https://guardian-family.example/", StringComparison.Ordinal)
                    || !Uri.TryCreate(url, UriKind.Absolute, out _))
                {
                    Reply(id, false, error: "only Guardian's own pages can be opened");
                    break;
                }
                // UseShellExecute hands the URL to the default browser; without it Process.Start
                // would try to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true,
                });
                Reply(id, true);
                break;
            case "account.status":
                Reply(id, true, ToElement(AccountClient.Shared.StatusJson()));
                break;
            case "account.signIn":
            case "account.signUp":
            {
                // Sign-up's okay means "account made, now confirm the email" - two steps the
                // page walks, not one - so needsConfirm rides along on the result.
                var email = Str(payload, "email");
                var password = Str(payload, "password");
                var (ok, error, needsConfirm) = what == "account.signIn"
                    ? await AccountClient.Shared.SignInAsync(email, password)
                    : await AccountClient.Shared.SignUpAsync(email, password, Str(payload, "name"));
                // Once signed in, this machine is claimed in the background.
                if (ok)
                {
                    // Deliberately not awaited, so sign-in replies without waiting;
                    // ClaimThisDeviceAsync catches and logs its own failures.
                    _ = ClaimThisDeviceAsync();
                }
                var status = AccountClient.Shared.StatusJson();
                // Written after the status is built so it always appears in the reply, false for a
                // plain sign-in.
                status["needsConfirm"] = needsConfirm;
                Reply(id, ok, ToElement(status), error);
                break;
            }
            case "account.signOut":
                AccountClient.Shared.SignOut();
                Reply(id, true, ToElement(AccountClient.Shared.StatusJson()));
                break;
            case "account.claim":
            {
                // Trying again from the circle screen; the page hears whether the claim took.
                var (claimed, claimError) = await ClaimThisDeviceAsync();
                Reply(id, claimed, error: claimError);
                break;
            }
            case "account.guardians":
            {
                // The guardians card's list.
                var list = await AccountClient.Shared.LoadGuardiansAsync();
                Reply(id, true, ToElement(list));
                break;
            }
            case "circle.load":
            {
                // The account circle's own page: the device id is the caller's, plus its email
                // list.
                var deviceId = Str(payload, "deviceId");
                var emails = new List<string>();
                if (payload is { ValueKind: JsonValueKind.Object } co
                    && co.TryGetProperty("emails", out var el) && el.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in el.EnumerateArray())
                    {
                        // Non-string entries in "emails" are skipped rather than failing the whole
                        // load.
                        if (item.ValueKind == JsonValueKind.String && item.GetString() is { } s)
                            emails.Add(s);
                    }
                }
                var result = await AccountClient.Shared.LoadCircleAsync(
                    deviceId.Length > 0 ? deviceId : null, emails);
                Reply(id, true, ToElement(result));
                break;
            }
            case "circle.send":
            {
                var err = await AccountClient.Shared.SendMessageAsync(Str(payload, "text"));
                Reply(id, err is null, error: err);
                break;
            }
            case "circle.sendOwn":
            {
                var err = await AccountClient.Shared.SendToOwnCircleAsync(Str(payload, "text"));
                Reply(id, err is null, error: err);
                break;
            }
            case "cycle.wins":
            {
                // The count the page reports; anything but a whole number counts as zero.
                var count = payload is { ValueKind: JsonValueKind.Object } w
                            && w.TryGetProperty("count", out var v)
                            && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                    ? n : 0;
                var sent = await AccountClient.Shared.RecordCycleWinsAsync(count);
                Reply(id, sent, error: sent ? null : "not recorded");
                break;
            }
            case "circle.share":
            {
                // The account circle's share toggle - the page reports what it shows.
                var on = payload is { ValueKind: JsonValueKind.Object } sh
                         && sh.TryGetProperty("on", out var oe) && oe.ValueKind == JsonValueKind.True;
                var err = await AccountClient.Shared.SetShareReportsAsync(on);
                Reply(id, err is null, error: err);
                break;
            }
            case "pair.mint":
            case "pair.pending":
            case "pair.decide":
            {
                var req = new JsonObject();
                if (what == "pair.mint")
                {
                    req["op"] = "mint";
                    // Any kind other than exactly "device" falls back to "signin".
                    req["kind"] = Str(payload, "kind") == "device" ? "device" : "signin";
                }
                else if (what == "pair.pending")
                {
                    req["op"] = "pending";
                }
                else
                {
                    var approve = payload is { ValueKind: JsonValueKind.Object } pe
                                  && pe.TryGetProperty("approve", out var b) && b.ValueKind == JsonValueKind.True;
                    // Only a literal true approves; anything else denies.
                    req["op"] = approve ? "approve" : "deny";
                    req["code"] = Str(payload, "code");
                }
                var (result, error) = await AccountClient.Shared.PairAsync(req);
                if (result is not null && what == "pair.mint" && (string?)result["url"] is { } mintUrl)
                {
                    // The QR image is added only for a mint that returned a string "url"; other
                    // results pass through unchanged.
                    result["qr"] = AccountClient.QrDataUri(mintUrl);
                }
                // Success is judged by whether a result came back, and data is sent only then.
                Reply(id, result is not null, result is null ? null : ToElement(result), error);
                break;
            }
            default:
                Reply(id, false, error: $"unknown host command: {what}");
                break;
        }
    }

    /// <summary>
    /// Returns "" for a missing payload, a missing key or a non-string value, so callers never see
    /// null.
    /// </summary>
    private static string Str(JsonElement? payload, string key) =>
        payload is { ValueKind: JsonValueKind.Object } o
        && o.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Round-trips through text to turn a mutable JsonNode into a JsonElement; Clone keeps it valid
    /// after the temporary document is released.
    /// </summary>
    private static JsonElement ToElement(JsonNode node) =>
        JsonDocument.Parse(node.ToJsonString()).RootElement.Clone();

    /// <summary>
    /// Claims this machine for the signed-in account through the protection service - silent
    /// when there's no valid login token. Failures are logged, never thrown.
    /// </summary>
    private async Task<(bool ok, string? error)> ClaimThisDeviceAsync()
    {
        try
        {
            var userToken = await AccountClient.Shared.ValidAccessTokenAsync();
            // No token means no signed-in session, so the claim is skipped and reported as not
            // made.
            if (userToken is null)
            {
                return (false, "Sign in first.");
            }

            var reply = await _pipe.SendAsync(
                IpcCommand.ClaimDevice,
                JsonSerializer.SerializeToElement(
                    new ClaimDeviceRequest { UserToken = userToken }, IpcJson.Options));
            return (reply.Ok, reply.Error);
        }
        catch (Exception ex)
        {
            App.Log("UiBridge.Claim", ex);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Adds the signed-in user's own login token to the payload - the service doesn't hold the
    /// UI's token. Any failure to produce one - not signed in, the token expired, the account
    /// is unreachable - leaves the token out entirely.
    /// </summary>
    private static async Task<JsonElement?> WithUserTokenAsync(JsonElement? payload)
    {
        string? token = null;
        try
        {
            token = await AccountClient.Shared.ValidAccessTokenAsync();
        }
        catch (Exception ex)
        {
            App.Log("UiBridge.EnrollToken", ex);
        }

        // A non-object payload, such as an array or a number, is dropped and replaced by an empty
        // object holding only the token.
        var node = payload is { } p && p.ValueKind == JsonValueKind.Object
            ? JsonObject.Create(p) ?? new JsonObject()
            : new JsonObject();
        // Both casings are removed because the service may bind either spelling to the same field.
        node.Remove("userToken");        // never the page's word, whatever it types in
        node.Remove("UserToken");
        // An empty token is left out as well as a null one, so the service never receives
        // "userToken": "".
        if (!string.IsNullOrEmpty(token))
        {
            node["userToken"] = token;
        }
        return ToElement(node);
    }

    private void Reply(int id, bool ok, JsonElement? data = null, string? error = null)
    {
        var reply = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["ok"] = ok,
            ["data"] = data,
            ["error"] = error,
        };
        // Null data and error are still written as fields, whatever IpcJson.Options does with
        // them, because a dictionary is serialized key by key.
        _core.PostWebMessageAsJson(
            JsonSerializer.Serialize(reply, IpcJson.Options));
    }

    /// <summary>Something the protection service wants said to the page - a message nobody
    /// asked for.</summary>
    public void Push(string reason) =>
        _core.PostWebMessageAsJson(
            JsonSerializer.Serialize(new { type = "event", reason }, IpcJson.Options));
}
