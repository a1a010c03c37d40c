/*
 * Runs a local named-pipe endpoint that accepts one client at a time, reads a single JSON request
 * line, routes it to the matching GateService operation and writes back a single JSON response
 * line. RunAsync loops: it creates a fresh server instance, waits for a client, hands it to
 * HandleConnectionAsync, then disposes the instance before making the next one.
 * HandleConnectionAsync deserializes the request, and DispatchAsync maps each command to a gate
 * call and wraps its (ok, err) result in an IpcResponse. Payload<T> turns the request's raw JSON
 * payload into the typed request record each command expects.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Guardian.Core;
using Guardian.Core.Ipc;

namespace Guardian.Service.Ipc;

/// <summary>Named-pipe server. Local SYSTEM/Admins get full control; any user may connect (the
/// service authorizes protected operations itself).</summary>
public sealed class PipeServer
{
    /// <summary>
    /// Receives every command except Ping and ClaimDevice; the server holds no other per-request
    /// state.
    /// </summary>
    private readonly GateService _gate;

    public PipeServer(GateService gate) => _gate = gate;

    /// <summary>
    /// Serves clients one after another until ct is cancelled. A slow handler therefore delays
    /// every later client. The instance for each connection is disposed at the end of its
    /// iteration, which closes that client's pipe.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var server = CreateServer();
                // Cancellation while waiting raises OperationCanceledException, which the first
                // catch turns into a clean exit from the loop.
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await HandleConnectionAsync(server, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                // Any other failure, such as a failed pipe creation or a client that disconnects
                // mid-write, is logged and the loop carries on with a new instance.
                GuardianLog.Write($"pipe server error: {e.Message}");
                // The half-second pause stops a persistent error from spinning the loop. If ct is
                // cancelled during the pause, the loop ends instead of retrying.
                try { await Task.Delay(500, ct).ConfigureAwait(false); } catch { break; }
            }
        }
    }

    /// <summary>
    /// Builds the listening instance for one connection: with an ACL on Windows, or plain
    /// elsewhere.
    /// </summary>
    private static NamedPipeServerStream CreateServer()
    {
        // Pipe ACLs exist only on Windows; elsewhere PipeSecurity throws, so the pipe goes plain.
        // There the listening socket closes with the last instance, which resets a client that
        // connects between two requests; a spare instance that never accepts keeps it open.
        if (!OperatingSystem.IsWindows())
        {
            // Created only on the first non-Windows call. It is held in a static field so it lives
            // as long as the process, and it is never returned to the loop.
            _spare ??= PlainServer();
            return PlainServer();
        }
        // SYSTEM and the local Administrators group get full control over the pipe.
        var sec = new PipeSecurity();
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Authenticated users get read/write but not FullControl, ChangePermissions or
        // CreateNewInstance, so they can talk to the pipe but cannot alter its ACL or serve an
        // instance of their own beside ours. Access to protected commands is decided per request
        // by the partner password checks in GateService, not by this ACL.
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes
                | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions, AccessControlType.Allow));

        // Pipe name is a fixed contract with the client programs, shared through Protocol.PipeName.
        // MaxAllowedServerInstances lets other instances be created, but this loop only ever has
        // one live at a time.
        return NamedPipeServerStreamAcl.Create(
            Protocol.PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0, 0,
            sec);
    }

    /// <summary>
    /// Set by CreateServer on non-Windows platforms only, and never disposed here.
    /// </summary>
    private static NamedPipeServerStream? _spare;

    /// <summary>
    /// Same name, direction, instance limit and options as the Windows path, but with no access
    /// rules attached.
    /// </summary>
    private static NamedPipeServerStream PlainServer()
        => new(Protocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// Handles exactly one request and one response per connection. The client must reconnect to
    /// send another command.
    /// </summary>
    private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Byte-order-mark detection is off, so the input is read strictly as UTF-8. leaveOpen
        // keeps disposing the reader or writer from closing the pipe, which RunAsync owns and
        // disposes.
        using var reader = new StreamReader(server, Encoding.UTF8, false, 64 * 1024, leaveOpen: true);
        // UTF8Encoding(false) writes no byte-order mark, so the response starts directly with
        // JSON. AutoFlush pushes the response line to the client without an explicit Flush.
        using var writer = new StreamWriter(server, new UTF8Encoding(false), 64 * 1024, leaveOpen: true) { AutoFlush = true };

        // The clients send their line as soon as they connect; one that sends none within five
        // seconds is dropped, so it cannot hold up every other client of this serial loop.
        using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers only the ReadLineAsync call below; dispatch and the response write
        // are not bound by it.
        read.CancelAfter(TimeSpan.FromSeconds(5));
        string? line;
        try { line = await reader.ReadLineAsync(read.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }
        // A null line means the client closed its end before sending a full line; no response is
        // written.
        if (line is null) return;

        IpcResponse resp;
        try
        {
            // A literal JSON null deserializes to null and is reported as "empty request".
            // Malformed JSON throws JsonException, which the catch below also turns into a failure
            // response.
            var req = JsonSerializer.Deserialize<IpcRequest>(line, IpcJson.Options)
                      ?? throw new InvalidOperationException("empty request");
            resp = await DispatchAsync(req).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Every exception raised while parsing or dispatching, including those from Payload<T>
            // and the gate, becomes a failure response carrying the exception message. The client
            // therefore still receives one line.
            resp = IpcResponse.Fail(e.Message);
        }

        await writer.WriteLineAsync(JsonSerializer.Serialize(resp, IpcJson.Options)).ConfigureAwait(false);
    }

    /// <summary>
    /// Translates each command into one gate call. On success, several commands return a
    /// BoolMessageResult whose Message carries the gate's second tuple value as an informational
    /// note rather than an error.
    /// </summary>
    private async Task<IpcResponse> DispatchAsync(IpcRequest req)
    {
        switch (req.Command)
        {
            case IpcCommand.Ping:
                // Returns the fixed value 1 without touching the gate, so a client can tell
                // whether the service answers at all.
                return IpcResponse.Success(1);

            case IpcCommand.GetStatus:
                return IpcResponse.Success(_gate.Status());

            case IpcCommand.GetInstalled:
                // The reported version is the literal "1.0", not one read from the gate.
                return IpcResponse.Success(new IsInstalledResult { Installed = _gate.IsInstalled(), Version = "1.0" });

            case IpcCommand.Install:
            {
                var p = Payload<InstallRequest>(req);
                var (ok, err, recoveryCode) = await _gate.InstallAsync(p.Settings, p.PartnerPassword);
                // On success, the recovery code produced by the install is returned to the caller
                // in the Message field.
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = recoveryCode }) : IpcResponse.Fail(err);
            }

            case IpcCommand.AddSite:
            {
                var p = Payload<DomainRequest>(req);
                var (ok, err) = _gate.AddSite(p.Domain);
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.ListSites:
                return IpcResponse.Success(_gate.ListSites());

            case IpcCommand.BlockApp:
            {
                var p = Payload<BlockAppRequest>(req);
                var (ok, err) = _gate.BlockApp(p.App);
                // The gate's message is passed back even on success, so the client can show it.
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.ListBlockedApps:
                return IpcResponse.Success(_gate.ListBlockedApps());

            case IpcCommand.RemoveBlockedApp:
            {
                var p = Payload<PartnerBlockedAppRequest>(req);
                var (ok, err) = _gate.RemoveBlockedApp(p.Key, p.PartnerPassword);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.UnremoveBlockedApp:
            {
                var p = Payload<PartnerBlockedAppRequest>(req);
                var (ok, err) = _gate.UnremoveBlockedApp(p.Key, p.PartnerPassword);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.SetMode:
            {
                var p = Payload<SetModeRequest>(req);
                var (ok, err) = _gate.SetMode(p.Mode);
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.RefreshCuratedList:
            {
                // Takes no payload, so a request without one is accepted here.
                var (ok, err) = await _gate.RefreshCuratedAsync();
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.SetAdBlock:
            {
                var p = Payload<SetAdBlockRequest>(req);
                var (ok, err) = _gate.SetAdBlock(p.Enabled);
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.SetYouTubeComments:
            {
                var p = Payload<SetYouTubeCommentsRequest>(req);
                var (ok, err) = _gate.SetYouTubeComments(p.On, p.PartnerPassword);
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.SetSafeSearch:
            {
                var p = Payload<SetSafeSearchRequest>(req);
                var (ok, err) = _gate.SetSafeSearch(p.Enabled, p.PartnerPassword);
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.SetNotify:
            {
                var p = Payload<SetNotifyRequest>(req);
                var (ok, err) = _gate.SetNotify(p.Settings, p.PartnerPassword);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.TestNotify:
            {
                var p = Payload<PartnerPasswordRequest>(req);
                var (ok, err) = _gate.TestNotify(p.PartnerPassword);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.ReportSite:
            {
                // No partner password is read from this payload, unlike RemoveSite or
                // SetSafeSearch below.
                var p = Payload<ReportSiteRequest>(req); // no password required to report
                var (ok, err) = await _gate.ReportSiteAsync(p.Domain, p.Note);
                // Success is an anonymous object serialized as a "sent" flag, not one of the
                // shared result types.
                return ok ? IpcResponse.Success(new { sent = true }) : IpcResponse.Fail(err);
            }

            case IpcCommand.EnrollRelay:
            {
                var p = Payload<EnrollRelayRequest>(req);
                var (ok, err, sentTo) = await _gate.EnrollRelayAsync(p.Label, p.PartnerEmails, p.PartnerPassword, p.UserToken);
                return ok
                    ? IpcResponse.Success(new EnrollRelayResult
                    {
                        Enrolled = true,
                        VerificationSentTo = sentTo,
                        Message = sentTo.Count > 0
                            ? "verification email sent to " + string.Join(", ", sentTo)
                            : "device enrolled"
                    })
                    : IpcResponse.Fail(err);
            }

            case IpcCommand.ListMessages:
                return IpcResponse.Success(_gate.ListMessages());

            case IpcCommand.VerifyPartner:
            {
                var p = Payload<PartnerPasswordRequest>(req);
                // A wrong password still yields a success response, with Value false. Only an
                // exception produces a failure response here.
                return IpcResponse.Success(new BoolMessageResult { Value = _gate.VerifyPartner(p.PartnerPassword) });
            }

            case IpcCommand.RequestRemoval:
            {
                var p = Payload<RemovalAskRequest>(req);
                var (ok, err) = await _gate.RequestRemovalAsync(p.Kind, p.Reason);
                return ok
                    ? IpcResponse.Success(new BoolMessageResult { Value = true })
                    : IpcResponse.Fail(err ?? "could not ask");
            }

            case IpcCommand.CancelRemovalRequest:
            {
                var (ok, err) = await _gate.CancelRemovalRequestAsync();
                return ok
                    ? IpcResponse.Success(new BoolMessageResult { Value = true })
                    : IpcResponse.Fail(err ?? "could not withdraw it");
            }

            case IpcCommand.ResumeProtection:
            {
                var (ok, err) = _gate.ResumeProtection();
                return ok
                    ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err })
                    : IpcResponse.Fail(err);
            }

            case IpcCommand.ClaimDevice:
            {
                var p = Payload<ClaimDeviceRequest>(req);
                // This case bypasses the gate: it loads the notify settings fresh from
                // GuardianConfig and calls DeviceClaim directly.
                var cfg = GuardianConfig.Load().Notify;
                if (!cfg.RelayEnrolled)
                    return IpcResponse.Success(new BoolMessageResult { Value = false, Message = "not enrolled" });
                // The synchronous claim call runs on a pool thread. It is still awaited, so the
                // serial loop waits for it before serving the next client.
                var (ok, msg) = await Task.Run(() =>
                    GuardianService.Notify.DeviceClaim.ClaimDevice(
                        cfg.RelayUrl, cfg.PartnerEmails, cfg.RelayDeviceToken, cfg.RelayDeviceId,
                        cfg.BearerJwt, cfg.ServiceAccountJson, p.UserToken));
                // Both outcomes are logged; a failure also returns its message, or "claim failed"
                // when the message is null.
                GuardianLog.Write(ok ? "device claimed by account" : $"relay claim failed: {msg}");
                return ok
                    ? IpcResponse.Success(new BoolMessageResult { Value = true })
                    : IpcResponse.Fail(msg ?? "claim failed");
            }

            case IpcCommand.SetPasswordHere:
            {
                var p = Payload<LocalPasswordRequest>(req);
                // DelayHours is passed through unchanged; no range check is made here.
                var (ok, err) = _gate.SetPasswordHere(p.Password, p.DelayHours);
                return ok
                    ? IpcResponse.Success(new BoolMessageResult { Value = true })
                    : IpcResponse.Fail(err);
            }

            case IpcCommand.ChangePassword:
            {
                var p = Payload<ChangePasswordRequest>(req);
                var (ok, err) = _gate.ChangePartnerPassword(p.Current, p.New);
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.RemoveSite:
            {
                var p = Payload<PartnerDomainRequest>(req);
                var (ok, err) = _gate.RemoveSite(p.Domain, p.PartnerPassword);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.UnremoveSite:
            {
                var p = Payload<PartnerDomainRequest>(req);
                var (ok, err) = _gate.UnremoveSite(p.Domain, p.PartnerPassword);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.RequestUnlock:
            {
                var p = Payload<PartnerPasswordRequest>(req);
                // The gate's result object is returned as-is, with no ok/err split.
                return IpcResponse.Success(_gate.RequestUnlock(p.PartnerPassword));
            }

            case IpcCommand.UnlockStatus:
                // Takes no payload or password; it only reports the current unlock state.
                return IpcResponse.Success(_gate.UnlockStatus());

            case IpcCommand.CancelUnlock:
            {
                var p = Payload<PartnerPasswordRequest>(req);
                var (ok, err) = _gate.CancelUnlock(p.PartnerPassword);
                return ok ? IpcResponse.Success() : IpcResponse.Fail(err);
            }

            case IpcCommand.Uninstall:
            {
                var p = Payload<PartnerPasswordRequest>(req);
                var (ok, err) = _gate.Uninstall(p.PartnerPassword);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            case IpcCommand.EmergencyUninstall:
            {
                var p = Payload<EmergencyUninstallRequest>(req);
                // Authorizes with the request's Secret field instead of a partner password.
                var (ok, err) = _gate.EmergencyUninstall(p.Secret);
                return ok ? IpcResponse.Success(new BoolMessageResult { Value = true, Message = err }) : IpcResponse.Fail(err);
            }

            default:
                // Reached by a command value this switch does not handle. The value is echoed back
                // in the failure message.
                return IpcResponse.Fail($"unknown command: {req.Command}");
        }
    }

    /// <summary>
    /// Each case selects T to match its command. Both a missing payload and a JSON null payload are
    /// rejected. A payload of the wrong shape makes Deserialize throw, and that exception becomes
    /// the failure message in HandleConnectionAsync.
    /// </summary>
    private static T Payload<T>(IpcRequest req)
    {
        if (req.Payload is not { } el) throw new InvalidOperationException("missing payload");
        var v = el.Deserialize<T>(IpcJson.Options);
        return v ?? throw new InvalidOperationException("bad payload");
    }
}
