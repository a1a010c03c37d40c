/*
 * Signs a user in or up against a hosted auth and data API, keeps the resulting session encrypted
 * on disk, and loads and edits the user's caregiving circle: devices, events, chat, site reports,
 * guardians and avatar photos. Every data call goes through ValidAccessTokenAsync, which refreshes
 * a token that is about to expire, with concurrent callers sharing a single refresh. Auth failures
 * become user-facing messages, a failed refresh that the server rejects signs the user out, and
 * data failures become null results, fallback objects or error strings for the page. Shared state
 * (session, selected device, photo-link cache) lives on the single Shared instance.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using QRCoder;

namespace Guardian.App;

/// <summary>
/// Thin wrapper over Guardian's Supabase account API: sign-in, the persisted session,
/// the caregiving circle and pairing. Failures come back as messages for the page
/// rather than as exceptions.
/// </summary>
public sealed class AccountClient
{
    /// <summary>
    /// Extra entropy mixed into DPAPI, so the session file can only be unprotected by code passing
    /// these same bytes, as well as by the same Windows user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("app.bradeno.guardian.account");

    /// <summary>
    /// Single process-wide instance; the constructor runs once, on first access, and loads any
    /// saved session then.
    /// </summary>
    public static AccountClient Shared { get; } = new();

    private const string BaseUrl = "https://accounts.example";
    private const string AnonKey = "<SUPABASE_ANON_KEY>";

    /// <summary>
    /// One shared client for every request; any call taking longer than 20 seconds is cancelled and
    /// lands in the caller's catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // DPAPI-encrypted per user.
    private static string SessionFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Guardian", "account.session");

    /// <summary>
    /// ExpiresAt is an absolute UTC time computed when the token arrives, so it survives being
    /// written to disk and read back later.
    /// </summary>
    public sealed record Session(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, string UserId, string Email, string? DisplayName);

    /// <summary>
    /// Guards writes to _session and the check-and-set of _refreshing; reads of _session elsewhere
    /// take a local copy without locking.
    /// </summary>
    private readonly object _gate = new();
    private Session? _session;
    /// <summary>
    /// Non-null only while a refresh is in flight; the continuation in ValidAccessTokenAsync clears
    /// it again.
    /// </summary>
    private Task<string?>? _refreshing;

    private AccountClient()
    {
        // Restores the previous session from disk, or starts signed out if there is none or it
        // can't be read.
        _session = Load();
    }

    public Session? Current => _session;

    // ---- sign-in / sign-up / sign-out ---------------------------------------

    public async Task<(bool ok, string? error, bool needsConfirmation)> SignInAsync(string email, string password)
    {
        // Only whitespace is rejected for the email; the password is checked for emptiness alone,
        // so a password of spaces still reaches the server.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return (false, "Enter your email and password.", false);

        var result = await AuthAsync("/auth/v1/token?grant_type=password",
            new JsonObject { ["email"] = email.Trim(), ["password"] = password });
        // No session covers both real failures and an account still awaiting email confirmation;
        // NeedsConfirmation tells them apart.
        if (result.Session is null) return (false, result.Error, result.NeedsConfirmation);
        // Saving the session here is what makes every later data call authenticated.
        Persist(result.Session);
        return (true, null, false);
    }

    public async Task<(bool ok, string? error, bool needsConfirmation)> SignUpAsync(string email, string password, string? displayName)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return (false, "Enter your email and a password.", false);
        // The length check is client-side only; a server-side weak_password rejection still comes
        // back through MapError with the server's own text.
        if (password.Length < 8)
            return (false, "Use at least 8 characters for your password.", false);
        var body = new JsonObject { ["email"] = email.Trim(), ["password"] = password };
        // A display name is sent only when non-blank; it comes back under user_metadata and
        // ParseSession reads it from there.
        if (!string.IsNullOrWhiteSpace(displayName)) body["data"] = new JsonObject { ["display_name"] = displayName.Trim() };

        var result = await AuthAsync("/auth/v1/signup", body);
        // With email confirmation on, sign-up returns a user without tokens, which AuthCoreAsync
        // reports as needsConfirmation rather than an error.
        if (result.Session is null) return (false, result.Error, result.NeedsConfirmation);
        Persist(result.Session);
        return (true, null, false);
    }

    public void SignOut()
    {
        // Clearing the in-memory session first means ValidAccessTokenAsync returns null straight
        // away, even if deleting the file fails.
        lock (_gate) _session = null;
        // Signed photo links belong to the signed-out account and must not be shown to the next
        // one.
        _photoLinks.Clear();
        try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch { } // best-effort
    }

    // ---- token lifecycle ----------------------------------------------------

    /// <summary>The current access token, refreshed first if it's about to expire (or
    /// already has).</summary>
    public Task<string?> ValidAccessTokenAsync()
    {
        // Copied once so the checks below all see the same session even if another thread signs
        // out meanwhile.
        var s = _session;
        if (s is null) return Task.FromResult<string?>(null);
        // A token with more than 60 seconds left is used as is. With 45 seconds left, or already
        // expired, the code falls through and refreshes.
        if (s.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromSeconds(60)) return Task.FromResult<string?>(s.AccessToken);

        // One refresh at a time — every concurrent caller shares it.
        lock (_gate)
        {
            // The first caller starts the refresh and stores its task; callers arriving while it
            // runs get that same task. The continuation takes the lock to clear the field, so the
            // next expiry starts a fresh refresh.
            _refreshing ??= RefreshAsync(s).ContinueWith(t => { lock (_gate) _refreshing = null; return t.Result; });
            return _refreshing;
        }
    }

    private async Task<string?> RefreshAsync(Session s)
    {
        // Uses AuthCoreAsync rather than AuthAsync because it needs the Dead flag to decide
        // whether to sign out.
        var result = await AuthCoreAsync("/auth/v1/token?grant_type=refresh_token",
            new JsonObject { ["refresh_token"] = s.RefreshToken });
        if (result.Session is not null)
        {
            // A refresh response may carry no display name; the old one is kept in that case so
            // the UI doesn't lose it.
            Persist(result.Session with { DisplayName = result.Session.DisplayName ?? s.DisplayName });
            return result.Session.AccessToken;
        }
        // Only a 400 or 401 marks the session dead; network errors and 5xx responses leave it in
        // place so a later call can retry.
        if (result.Dead) SignOut();
        return null;
    }

    // ---- auth endpoints -----------------------------------------------------

    private async Task<(Session? Session, string? Error, bool NeedsConfirmation)> AuthAsync(string path, JsonObject body)
    {
        // The Dead flag is dropped here; sign-in and sign-up have no session to discard.
        var result = await AuthCoreAsync(path, body);
        return (result.Session, result.Error, result.NeedsConfirmation);
    }

    /// <summary>
    /// Sends with the anonymous key as bearer, since no user token exists yet (or it is the one
    /// being refreshed). Exceptions never escape, and a response body that isn't JSON also ends in
    /// the catch.
    /// </summary>
    private static async Task<(Session? Session, string? Error, bool NeedsConfirmation, bool Dead)> AuthCoreAsync(string path, JsonObject body)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("apikey", AnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AnonKey);

            using var resp = await Http.SendAsync(req);
            // A JSON body that isn't an object, such as an array or null, is replaced by an empty
            // object, so the lookups below always have something to read.
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject ?? new JsonObject();
            int code = (int)resp.StatusCode;

            // Server errors are never treated as a dead session; they are reported as retryable.
            if (code >= 500) return (null, $"Guardian's server had a problem ({code}). Try again shortly.", false, false);
            if (code is < 200 or >= 300)
            {
                var (msg, needs) = MapError(code, json);
                // A 400 or 401 counts as dead, so RefreshAsync will sign the user out after a
                // rejected refresh token.
                return (null, msg, needs, code is 400 or 401); // 401 = session definitely dead
            }

            var session = ParseSession(json);
            if (session is null)
            {
                // A 2xx without tokens but with a user id or user object is the
                // sign-up-awaiting-confirmation case; any other token-less 2xx is unexpected.
                if (json.ContainsKey("id") || json.ContainsKey("user"))
                    return (null, "Check your email to confirm your account, then sign in.", true, false);
                return (null, "Unexpected response from the server.", false, false);
            }
            return (session, null, false, false);
        }
        catch (Exception) // never surface an exception type to the page
        {
            return (null, "Couldn't reach Guardian. Check your internet connection.", false, false);
        }
    }

    private static (string message, bool needsConfirmation) MapError(int code, JsonObject obj)
    {
        // Takes the first present of four message fields, in this order, and falls back to a
        // generic text with the status code.
        var msg = (string?)obj["error_description"] ?? (string?)obj["msg"] ?? (string?)obj["message"] ?? (string?)obj["error"] ?? $"Something went wrong ({code}).";
        var errorCode = (string?)obj["error_code"];

        // Structured error codes are checked first. Message text below is matched only when no
        // known code applies.
        if (errorCode == "invalid_credentials")
            return ("That email and password don't match.", false);
        if (errorCode == "email_not_confirmed")
            return ("Check your email to confirm your account, then sign in.", true);
        if (errorCode is "user_already_exists" or "email_exists")
            return ("There's already an account with that email. Sign in instead.", false);
        if (errorCode == "weak_password")
            return (msg, false);

        // Matching is case-insensitive substring. For example, a message containing "Email not
        // confirmed" with no error_code still maps to the confirmation prompt.
        var lower = msg.ToLowerInvariant();
        if (lower.Contains("invalid login"))
            return ("That email and password don't match.", false);
        if (lower.Contains("not confirmed"))
            return ("Check your email to confirm your account, then sign in.", true);
        if (lower.Contains("already registered"))
            return ("There's already an account with that email. Sign in instead.", false);
        return (msg, false);
    }

    private static Session? ParseSession(JsonObject json)
    {
        // Both tokens are required; a response with only an access token yields no session.
        string? access = (string?)json["access_token"], refresh = (string?)json["refresh_token"];
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh)) return null;
        // The user may be nested under "user" or be the top-level object itself; either shape is
        // read the same way.
        var user = json["user"] as JsonObject ?? json;
        string? userId = (string?)user["id"];
        if (userId is null) return null;
        // Without expires_in the token is assumed to last 3600 seconds, i.e. one hour from now.
        double expiresIn = json["expires_in"]?.GetValue<double>() ?? 3600;
        return new Session(
            access,
            refresh,
            DateTimeOffset.UtcNow.AddSeconds(expiresIn),
            userId,
            (string?)user["email"] ?? "",
            (string?)(user["user_metadata"] as JsonObject)?["display_name"]
        );
    }

    // ---- persistence (DPAPI, per user) --------------------------------------

    private void Persist(Session s)
    {
        // The in-memory session is set before the disk write, so a failed write still leaves the
        // user signed in for this run.
        lock (_gate) _session = s;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
            var plain = JsonSerializer.SerializeToUtf8Bytes(s);
            // Protected for the current Windows user, so another account on the same machine can't
            // decrypt it.
            File.WriteAllBytes(SessionFile, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { App.Log("AccountClient.Persist", ex); }
    }

    private static Session? Load()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            // A file from another user, other entropy or a corrupt blob throws here and the catch
            // starts signed out.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Session>(plain);
        }
        catch { return null; }
    }

    // ---- data API (PostgREST) -----------------------------------------------

    private const string RestUrl = BaseUrl + "/rest/v1";
    private const string FnUrl = BaseUrl + "/functions/v1";

    /// <summary>
    /// Callers must treat a null return as "no token": the request was never sent.
    /// </summary>
    private async Task<JsonNode?> RestAsync(HttpMethod method, string path, JsonNode? body = null, string? prefer = null)
    {
        // May trigger or join a shared refresh before the request goes out.
        var token = await ValidAccessTokenAsync();
        // No usable token means null rather than an exception. Readers treat null like an empty
        // result; writers count it as a failure, since nothing was sent.
        if (token is null) return null;

        using var req = new HttpRequestMessage(method, RestUrl + path);
        req.Headers.TryAddWithoutValidation("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (prefer is not null) req.Headers.TryAddWithoutValidation("Prefer", prefer);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req);
        // Non-success statuses throw with the numeric code as the message; each public caller
        // catches this and turns it into its own fallback.
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"{(int)resp.StatusCode}");
        var text = await resp.Content.ReadAsStringAsync();
        // An empty body, as a write without return=representation gives, becomes an empty array
        // rather than null, so writers can tell "sent" from "no token".
        return text.Length == 0 ? new JsonArray() : JsonNode.Parse(text);
    }

    // ---- the caregiving circle ----------------------------------------------

    /// <summary>The device whose chat is loaded right now.</summary>
    private string? _selectedDevice;

    /// <summary>The verified guardians on the user's own enrolled devices, one entry per
    /// email.</summary>
    public async Task<JsonArray> LoadGuardiansAsync()
    {
        // Signed out gives an empty list, not an error.
        var s = _session;
        var list = new JsonArray();
        if (s is null) return list;

        try
        {
            // The inner join on devices keeps only links whose device belongs to this user and
            // isn't disenrolled; the filters on device.* apply to the embedded table.
            var links = await RestAsync(HttpMethod.Get,
                "/device_partners?select=partner:partners(email,display_name),device:devices!inner(owner_id,disenrolled_at)"
                + "&role=eq.guardian&verified=eq.true"
                + "&device.owner_id=eq." + s.UserId + "&device.disenrolled_at=is.null"
                + "&order=verified_at.asc") as JsonArray;

            // Case-insensitive, so the same address in two casings is listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var link in links ?? new JsonArray())
            {
                var email = ((string?)link?["partner"]?["email"])?.Trim();
                // Because links are ordered by verified_at ascending, the earliest-verified link
                // supplies the display name for a repeated email.
                if (string.IsNullOrEmpty(email) || !seen.Add(email)) continue; // one person on two machines: one entry
                var display = ((string?)link!["partner"]!["display_name"])?.Trim();
                list.Add(new JsonObject { ["email"] = email, ["displayName"] = string.IsNullOrEmpty(display) ? null : display });
            }
        }
        catch (Exception ex) { App.Log("AccountClient.Guardians", ex); }

        return list;
    }

    /// <summary>
    /// Returns one JSON object the page renders directly. A signed-out user gets just signedIn
    /// false; any thrown failure gives an offline note instead. A missing token is not a failure
    /// here: each query then reads as empty.
    /// </summary>
    public async Task<JsonObject> LoadCircleAsync(string? selectDevice, IReadOnlyCollection<string>? emails = null)
    {
        var s = _session;
        if (s is null) return new JsonObject { ["signedIn"] = false };
        try
        {
            var devices = await RestAsync(HttpMethod.Get,
                "/devices?select=id,label,platform,owner_id,last_heartbeat_at,share_reports_with_circle&order=created_at.asc") as JsonArray ?? new JsonArray();
            // Devices come back oldest first, so the fallback selection is the earliest-created
            // device.
            var deviceIds = devices.Select(d => (string?)d?["id"]).Where(x => x is not null).ToList();
            // A requested device is honoured only if it is visible to this user; otherwise the
            // previous selection stands.
            if (selectDevice is not null && deviceIds.Contains(selectDevice)) _selectedDevice = selectDevice;
            // Example: visible devices A and B, request C, previous B: B stays. With no previous
            // selection, A is chosen. With no devices, the selection becomes null.
            if (_selectedDevice is null || !deviceIds.Contains(_selectedDevice))
                _selectedDevice = deviceIds.FirstOrDefault();

            // All events for everything this user can see, newest first and bounded.
            var allEvents = await RestAsync(HttpMethod.Get,
                "/events?select=id,device_id,category,event_key,severity,message,created_at&order=created_at.desc&limit=60") as JsonArray ?? new JsonArray();

            // Chat for the selected device only, oldest first.
            var allMessages = _selectedDevice is null ? new JsonArray()
                : (await RestAsync(HttpMethod.Get,
                    "/messages?device_id=eq." + _selectedDevice
                    + "&select=id,device_id,author_id,author_role,body,created_at&order=created_at.asc&limit=300") as JsonArray ?? new JsonArray());
            // Newest 100 reports across all visible devices, passed through unchanged to the page.
            var reports = await RestAsync(HttpMethod.Get,
                "/site_reports?select=id,device_id,domain,note,source,created_at&order=created_at.desc&limit=100") as JsonArray ?? new JsonArray();

            // Display names for the machines' owners, everyone who wrote here, and this user.
            var ownerIds = devices.Select(d => (string?)d?["owner_id"]).Where(id => !string.IsNullOrEmpty(id));
            // Only message authors from the selected device's chat are looked up, since only that
            // chat is loaded.
            var authorIds = allMessages.Select(m => (string?)m?["author_id"]).Where(id => !string.IsNullOrEmpty(id));
            // The user's own id is always included so their profile row, and so their own photo,
            // is fetched.
            var uuids = ownerIds.Concat(authorIds).Append(s.UserId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            // Keyed by user id; a blank display_name falls back to the part of the email before
            // '@'.
            var names = new Dictionary<string, string>();
            var photoRows = new List<JsonNode?>();
            if (uuids.Count > 0)
            {
                // Ids go unquoted into in.(...); they are the user ids returned by the queries
                // above.
                var profiles = await RestAsync(HttpMethod.Get,
                    "/profiles?id=in.(" + string.Join(",", uuids) + ")&select=id,display_name,email,avatar_path") as JsonArray ?? new JsonArray();
                foreach (var p in profiles)
                {
                    var id = (string?)p?["id"];
                    var name = (string?)p?["display_name"];
                    if (string.IsNullOrWhiteSpace(name)) name = ((string?)p?["email"])?.Split('@')[0];
                    // Profiles with neither name nor email get no entry, and their authors show
                    // with a null name.
                    if (id is not null && name is not null) names[id] = name;
                    photoRows.Add(p);
                }
            }
            // devMap is keyed by device id. minePerDevice marks devices this user owns or that
            // have no owner.
            var devMap = new JsonObject();
            var minePerDevice = new JsonObject();
            // True if any owned device shares reports, false if the user owns devices and none
            // share, null if they own none.
            bool? shareReports = null; // only set when this user owns one of the machines
            foreach (var d in devices)
            {
                var id = (string?)d?["id"];
                var owner = (string?)d?["owner_id"];
                if (owner is null || owner == s.UserId)
                {
                    minePerDevice[id!] = true;
                    // Ownerless devices count as "mine" above but never affect shareReports.
                    if (owner == s.UserId) shareReports = (shareReports ?? false) || ((bool?)d?["share_reports_with_circle"] ?? false);
                }
                // ownerName stays null for the user's own devices, so the page doesn't label them
                // with the user's name.
                devMap[id!] = new JsonObject
                {
                    ["label"] = (string?)d?["label"],
                    ["platform"] = (string?)d?["platform"],
                    ["ownerId"] = owner,
                    ["ownerName"] = owner is not null && owner != s.UserId && names.TryGetValue(owner, out var n) ? n : null,
                    ["lastHeartbeatAt"] = (string?)d?["last_heartbeat_at"],
                };
            }

            // Keys are renamed from snake_case to camelCase for the page.
            var result = new JsonObject
            {
                ["signedIn"] = true,
                ["eventsLoaded"] = true,
                ["selectedDeviceId"] = _selectedDevice,
                ["devices"] = devMap,
                ["mine"] = minePerDevice,
                ["ownsDevice"] = devices.Any(d => (string?)d?["owner_id"] == s.UserId),
                ["shareReports"] = shareReports,
                ["events"] = new JsonArray(allEvents.Select(x => (JsonNode?)new JsonObject
                {
                    // ToString keeps ids as text whether the server sends them as strings or
                    // numbers.
                    ["id"] = x?["id"]?.ToString(),
                    ["deviceId"] = (string?)x?["device_id"],
                    ["category"] = (string?)x?["category"],
                    ["eventKey"] = (string?)x?["event_key"],
                    ["severity"] = (string?)x?["severity"],
                    ["message"] = (string?)x?["message"],
                    ["createdAt"] = (string?)x?["created_at"],
                }).ToArray()),
                ["messages"] = new JsonArray(allMessages.Select(m => (JsonNode?)new JsonObject
                {
                    // Messages from this user show as "You"; other authors get their display name
                    // or null.
                    ["id"] = m?["id"]?.ToString(),
                    ["deviceId"] = (string?)m?["device_id"],
                    ["body"] = (string?)m?["body"],
                    ["createdAt"] = (string?)m?["created_at"],
                    ["mine"] = (string?)m?["author_id"] == s.UserId,
                    ["author"] = (string?)m?["author_id"] == s.UserId ? "You"
                        : (names.TryGetValue((string?)m?["author_id"] ?? "", out var nm) ? nm : null),
                    ["role"] = (string?)m?["author_role"],
                }).ToArray()),
                ["reports"] = reports.DeepClone(),
            };
            // Photos are optional: a null result just omits the key, and the rest of the circle
            // still renders.
            var photos = await LoadPhotosAsync(s.UserId, photoRows, emails);
            // Adding the photos after the object is built keeps a photo failure from reaching the
            // outer catch.
            if (photos is not null) result["photos"] = photos;
            return result;
        }
        catch (Exception)
        {
            // Still signedIn true; the page keeps the user signed in and shows the note.
            return new JsonObject { ["signedIn"] = true, ["offlineNote"] = "Couldn't load your circle. Your protection is unaffected." };
        }
    }

    /// <summary>
    /// Signed links for the rows' avatar_path, keyed by id and by email, plus the
    /// signed-in user's own. Resolved through SignPhotosAsync so the per-link cache applies.
    ///
    /// Best-effort — a photo that doesn't load is never a reason to say the circle is
    /// offline.
    /// </summary>
    private async Task<JsonObject?> LoadPhotosAsync(string me, List<JsonNode?> idRows, IReadOnlyCollection<string>? emails)
    {
        // Every failure, including a throw from SignPhotosAsync, returns null.
        try
        {
            // Copied so the caller's list isn't extended with the email lookups.
            var rows = new List<JsonNode?>(idRows);
            // At most 50 a call and anything that isn't an address is dropped — a long
            // invite list must not become one enormous PostgREST URL.
            var wanted = (emails ?? Array.Empty<string>()).Select(e => (e ?? "").Trim().ToLowerInvariant())
                .Where(e => e.Length is > 2 and < 255 && e.Contains('@') && !e.Contains('"') && !e.Contains('\\'))
                .Distinct().Take(50).ToList();
            // Example: " Sam@Example " becomes "sam@example"; an entry without '@', or one
            // containing a quote or backslash, is dropped before the query is built.
            if (wanted.Count > 0)
            {
                // Each address is wrapped in double quotes, as PostgREST's in.() needs for values
                // containing commas or dots, and then URL-escaped.
                var quoted = string.Join(",", wanted.Select(e => Uri.EscapeDataString("\"" + e + "\"")));
                if (await RestAsync(HttpMethod.Get,
                        "/profiles?email=in.(" + quoted + ")&select=id,email,avatar_path") is JsonArray extra)
                    rows.AddRange(extra.Where(r => r is not null));
            }

            // Duplicate paths are signed once even when several rows share an avatar.
            var paths = rows.Select(r => (string?)r?["avatar_path"])
                .Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).Distinct().ToList();
            // Fills _photoLinks; rows whose path didn't get a link are skipped below.
            await SignPhotosAsync(paths);

            var byId = new JsonObject();
            var byEmail = new JsonObject();
            string? mine = null;
            // Keys come from the cache, so a still-valid link from an earlier call counts too.
            foreach (var r in rows)
            {
                var p = (string?)r?["avatar_path"];
                // A path the server couldn't sign has no cache entry and so no photo.
                if (p is null || !_photoLinks.TryGetValue(p, out var entry)) continue;
                var id = (string?)r?["id"];
                var email = ((string?)r?["email"])?.ToLowerInvariant();
                if (id is not null) byId[id] = entry.Url;
                if (!string.IsNullOrEmpty(email)) byEmail[email] = entry.Url;
                // Set only if the user's own profile row has a signed avatar; otherwise mine stays
                // null.
                if (id == me) mine = entry.Url;
            }
            // Emails are lowercased as keys, so the page must lowercase an address before looking
            // it up.
            return new JsonObject { ["mine"] = mine, ["byId"] = byId, ["byEmail"] = byEmail };
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// object_path → (signed URL, expiry). Holding the expiry here means the same avatar
    /// isn't re-signed for every row it paints.
    ///
    /// In process, deliberately not on disk.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Url, DateTimeOffset Expires)> _photoLinks = new();

    /// <summary>Seconds — one week.</summary>
    private const int PhotoLinkSeconds = 604800;

    /// <summary>Resolves whichever of <c>paths</c> has no link with at least a day left. A
    /// path that's fresh stays where it is without being re-signed, and a photo that's
    /// gone since it was uploaded is just absent from the result.</summary>
    private async Task SignPhotosAsync(List<string> paths)
    {
        // Taken before the request so the stored expiry is never later than the server's.
        var now = DateTimeOffset.UtcNow;
        // Example: a link expiring in 30 hours is reused; one expiring in 20 hours is re-signed.
        var need = paths.Where(p => !_photoLinks.TryGetValue(p, out var hit)
            || hit.Expires - now < TimeSpan.FromDays(1)).ToList();
        if (need.Count == 0) return;
        // Signed out or refresh failed: no links are made and the rows show no photos.
        var token = await ValidAccessTokenAsync();
        if (token is null) return;
        // All stale paths go in a single request, each signed for one week.
        var body = new JsonObject { ["expiresIn"] = PhotoLinkSeconds, ["paths"] = new JsonArray(need.Select(p => (JsonNode?)p).ToArray()) };
        using var req = new HttpRequestMessage(HttpMethod.Post,
            BaseUrl + "/storage/v1/object/sign/avatars")
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        req.Headers.TryAddWithoutValidation("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return;
        if (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is not JsonArray items) return;
        // Expiry is counted from before the request, so it can only err early.
        var expires = now.AddSeconds(PhotoLinkSeconds);
        foreach (var it in items)
        {
            // Items are matched back by path, so their order in the response doesn't matter.
            var path = (string?)it?["path"];
            var signed = (string?)it?["signedURL"];
            // An item with no path or an empty signedURL is skipped and not cached.
            if (path is null || string.IsNullOrEmpty(signed)) continue;
            // A row carrying an error is never a cache entry.
            if (it?["error"] is JsonValue) continue;
            // The returned link is relative to the storage API, so the base and /storage/v1 are
            // prefixed.
            _photoLinks[path] = (BaseUrl + "/storage/v1" + signed, expires);
        }
    }

    /// <summary>
    /// Posts to the selected device's circle chat — as owner if it's this user's own
    /// machine, as partner otherwise.
    /// </summary>
    public async Task<string?> SendMessageAsync(string text)
    {
        // Null means sent; any string is the message to show.
        var s = _session;
        var body = (text ?? "").Trim();
        // Bodies of 1 to 4000 characters after trimming are accepted, and a device must be
        // selected by a prior LoadCircleAsync.
        if (s is null || body.Length == 0 || body.Length > 4000 || _selectedDevice is null) return "Nothing to send.";
        try
        {
            // Read the owner off the machine so the declared role matches it.
            var dev = await RestAsync(HttpMethod.Get,
                "/devices?id=eq." + _selectedDevice + "&select=owner_id") as JsonArray;
            // A missing device, or a null result when no token is left, counts as not owner; the
            // post below then fails anyway.
            var isOwner = (string?)dev?.FirstOrDefault()?["owner_id"] == s.UserId;
            // A null result means nothing was sent, so it is turned into a throw and reported as a
            // failed send.
            _ = await RestAsync(HttpMethod.Post, "/messages", new JsonObject
            {
                ["device_id"] = _selectedDevice,
                ["author_id"] = s.UserId,
                ["author_role"] = isOwner ? "owner" : "partner",
                ["body"] = body,
            }, prefer: "return=representation") ?? throw new HttpRequestException("no access token");
            return null;
        }
        catch { return "Couldn't send that message. Your protection is unaffected."; }
    }

    // ---- the owner's own circle ----------------------------------------------

    /// <summary>
    /// A note to your own circle without loading anyone else's, posted with this user
    /// as the owner and author.
    /// </summary>
    public async Task<string?> SendToOwnCircleAsync(string text)
    {
        // Unlike SendMessageAsync, this needs no selected device: the message is addressed by
        // owner_id.
        var s = _session;
        var body = (text ?? "").Trim();
        // Sign-in is checked before the text, so a signed-out user sees the sign-in prompt first.
        if (s is null) return "Sign in first.";
        if (body.Length == 0 || body.Length > 4000) return "Nothing to send.";
        try
        {
            // Same "null means not sent" rule as SendMessageAsync.
            _ = await RestAsync(HttpMethod.Post, "/messages", new JsonObject
            {
                ["owner_id"] = s.UserId,
                ["author_id"] = s.UserId,
                ["author_role"] = "owner",
                ["body"] = body,
            }, prefer: "return=representation") ?? throw new HttpRequestException("no access token");
            return null;
        }
        catch { return "That didn't send. Try again, or copy it and send it another way."; }
    }

    /// <summary>
    /// Records a cycle's wins — with the session's token when signed in, with the
    /// anonymous key otherwise.
    /// </summary>
    public async Task<bool> RecordCycleWinsAsync(int wins)
    {
        // Only 1 to 20 wins per call are accepted; anything else returns false without a request.
        if (wins < 1 || wins > 20) return false;
        string key;
        // A signed-in user whose refresh fails gets false, not a silent fallback to the anonymous
        // key.
        if (_session is not null)
        {
            var token = await ValidAccessTokenAsync();
            if (token is null) return false;
            key = token;
        }
        else key = AnonKey;
        try
        {
            // Calls a database function through the RPC endpoint rather than a table.
            using var req = new HttpRequestMessage(
                HttpMethod.Post,
                RestUrl + "/rpc/record_cycle_wins");
            req.Headers.TryAddWithoutValidation("apikey", AnonKey);
            // The apikey header is always the anonymous key; only the bearer switches to the
            // user's token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            req.Content = new StringContent(
                new JsonObject { ["p_platform"] = "windows", ["p_wins"] = wins }.ToJsonString(),
                Encoding.UTF8, "application/json");
            // Only the status matters; the function's result is not read.
            using var resp = await Http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Updates every device the user owns in one PATCH; returns null on success or a message.
    /// </summary>
    public async Task<string?> SetShareReportsAsync(bool on)
    {
        var s = _session;
        if (s is null) return "Sign in first.";
        try
        {
            // Every machine this user owns, in one update.
            _ = await RestAsync(HttpMethod.Patch,
                "/devices?owner_id=eq." + s.UserId,
                new JsonObject { ["share_reports_with_circle"] = on }) ?? throw new HttpRequestException("no access token");
            // A PATCH with no matching devices still succeeds here, since an empty body becomes an
            // empty array.
            return null;
        }
        catch { return "Couldn't save that setting. Nothing else changed."; }
    }

    // ---- pairing a brand-new device from the tray ---------------------------

    /// <summary>
    /// Calls the /functions/v1/pair function with the user's access token added to the body.
    /// </summary>
    public async Task<(JsonObject? Response, string? Error)> PairAsync(JsonObject body)
    {
        // Pairing needs an account: without a valid token nothing is sent.
        var token = await ValidAccessTokenAsync();
        if (token is null) return (null, "Sign in to Guardian first — pairing attaches the new device to your account.");
        // Adds the token to the caller's object itself, so the caller's JsonObject holds it after
        // this call.
        body["access_token"] = token;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, FnUrl + "/pair");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("apikey", AnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req);
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject ?? new JsonObject();
            // Only 200 counts as success; the server's "error" field is shown if present, else the
            // status code.
            if (resp.StatusCode != HttpStatusCode.OK)
                return (null, (string?)json["error"] ?? $"Guardian's server said {(int)resp.StatusCode}.");
            return (json, null);
        }
        catch
        {
            // Covers network failures and non-JSON bodies alike.
            return (null, "Couldn't reach Guardian. Your protection is unaffected.");
        }
    }

    /// <summary>
    /// The join QR for pairing, as a data: URI an img can point at.
    /// </summary>
    public static string QrDataUri(string text)
    {
        using var gen = new QRCodeGenerator();
        // Medium error correction lets the code still scan with part of it damaged or obscured.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // 8 pixels per module, with the quiet-zone border included so scanners can find the edges.
        var png = new PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
        // The page can put this string directly into an img src.
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }

    // ---- status ------------------------------------------------------------

    public JsonObject StatusJson()
    {
        // Reads a single snapshot so all fields come from the same session.
        var s = _session;
        // UserId is included so the page can match it against owner and author ids.
        if (s is not null)
            return new JsonObject { ["signedIn"] = true, ["email"] = s.Email, ["displayName"] = s.DisplayName, ["userId"] = s.UserId };
        return new JsonObject { ["signedIn"] = false };
    }
}
