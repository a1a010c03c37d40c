using System.Net;
using System.Net.Mail;
using System.Text.Json;
using Guardian.Core;

namespace Guardian.Service;

/// <summary>
/// Alerts to the partners. Each alert is queued in the outbox file with the channels it still
/// owes (webhook, SMTP, relay) and sent off the caller's thread; what a channel fails to take
/// stays queued for the next tick, so an alert survives an offline spell or a restart.
/// </summary>
public static class Notifier
{
    private sealed class Alert
    {
        public string Id { get; set; } = "";
        public string Event { get; set; } = "";
        public string Message { get; set; } = "";
        public string At { get; set; } = "";
        public List<string> Pending { get; set; } = new();
    }

    private const long ThrottleSeconds = 3600;      // one alert an hour per throttle key
    private static readonly object FileGate = new();  // outbox and throttle files
    private static readonly object FlushGate = new(); // one flush at a time

    public static void Notify(string ev, string message)
    {
        if (Enqueue(ev, message)) FlushOutbox();
    }

    public static void NotifyThrottled(string key, string ev, string message)
    {
        if (TakeThrottle(key)) Notify(ev, message);
    }

    /// <summary>Tamper alerts can repeat every tick while someone fights the filter; one an hour
    /// per event is enough to tell.</summary>
    public static void NotifyTamperThrottled(string ev, string message) => NotifyThrottled("tamper:" + ev, ev, message);

    /// <summary>Sends now, on the caller's thread: the process may be about to end.</summary>
    public static void NotifySync(string ev, string message)
    {
        if (Enqueue(ev, message)) Flush(TimeSpan.FromSeconds(20));
    }

    /// <summary>Sends the queue in the background; skipped while a flush is already running.</summary>
    public static void FlushOutbox() => Task.Run(() => Flush(TimeSpan.Zero));

    /// <summary>Tells the relay this device is alive; its reply carries the removal status.</summary>
    public static void Heartbeat()
    {
        var cfg = GuardianConfig.Load().Notify;
        if (!cfg.RelayEnrolled) return;
        Task.Run(() =>
        {
            var (status, text) = GuardianRelay.Call(cfg, "heartbeat", new { });
            if (GuardianRelay.Ok(status) && text is not null) GateService.RemovalFromHeartbeat(text);
            else GuardianLog.Write("heartbeat failed: " + GuardianRelay.ErrorOf(status, text));
        });
    }

    private static List<string> Channels(NotifySettings cfg)
    {
        var list = new List<string>();
        if (!string.IsNullOrWhiteSpace(cfg.WebhookUrl)) list.Add("webhook");
        if (!string.IsNullOrWhiteSpace(cfg.SmtpHost) && !string.IsNullOrWhiteSpace(cfg.EmailTo)) list.Add("smtp");
        if (cfg.RelayEnrolled) list.Add("relay");
        return list;
    }

    /// <summary>Queues the alert and logs it; false when no channel is configured (nobody to tell).</summary>
    private static bool Enqueue(string ev, string message)
    {
        try
        {
            var channels = Channels(GuardianConfig.Load().Notify);
            if (channels.Count == 0) return false;
            lock (FileGate)
            {
                var box = ReadOutbox();
                box.Add(new Alert
                {
                    Id = Guid.NewGuid().ToString("N"), Event = ev, Message = message,
                    At = DateTimeOffset.UtcNow.ToString("o"), Pending = channels,
                });
                WriteOutbox(box);
            }
            MessageLog.Append(message);
            return true;
        }
        catch (Exception e)
        {
            GuardianLog.Write($"alert {ev} not queued: {e.Message}");
            return false;
        }
    }

    private static void Flush(TimeSpan wait)
    {
        if (!Monitor.TryEnter(FlushGate, wait)) return;
        try
        {
            List<Alert> box;
            lock (FileGate) box = ReadOutbox();
            if (box.Count == 0) return;

            var cfg = GuardianConfig.Load().Notify;
            var configured = Channels(cfg);
            var down = new HashSet<string>();   // failed once this round: don't wait on it again
            var settled = new Dictionary<string, List<string>>();
            foreach (var alert in box)
            {
                settled[alert.Id] = alert.Pending
                    .Where(ch => !configured.Contains(ch) || (!down.Contains(ch) && Send(ch, cfg, alert, down)))
                    .ToList();
            }

            // Re-read, so alerts queued while sending are kept.
            lock (FileGate)
            {
                var now = ReadOutbox();
                foreach (var alert in now)
                    if (settled.TryGetValue(alert.Id, out var done)) alert.Pending.RemoveAll(done.Contains);
                WriteOutbox(now.Where(a => a.Pending.Count > 0));
            }
        }
        catch (Exception e) { GuardianLog.Write("alert flush failed: " + e.Message); }
        finally { Monitor.Exit(FlushGate); }
    }

    private static bool Send(string channel, NotifySettings cfg, Alert alert, HashSet<string> down)
    {
        var ok = false;
        try
        {
            ok = channel switch
            {
                "webhook" => GuardianRelay.Ok(GuardianRelay.Post(cfg.WebhookUrl!, null,
                    new { @event = alert.Event, message = alert.Message, device = DeviceName.Model(), time = alert.At }).status),
                "smtp" => SendMail(cfg, alert),
                "relay" => GuardianRelay.Ok(GuardianRelay.Call(cfg, "alert",
                    new { @event = alert.Event, message = alert.Message }).status),
                _ => true,
            };
        }
        catch (Exception e) { GuardianLog.Write($"alert via {channel} failed: {e.Message}"); }
        if (!ok)
        {
            down.Add(channel);
            GuardianLog.Write($"alert {alert.Event} via {channel} not delivered; kept queued");
        }
        return ok;
    }

    private static bool SendMail(NotifySettings cfg, Alert alert)
    {
        using var smtp = new SmtpClient(cfg.SmtpHost, cfg.SmtpPort) { EnableSsl = cfg.SmtpUseSsl, Timeout = 15000 };
        if (!string.IsNullOrWhiteSpace(cfg.SmtpUsername))
            smtp.Credentials = new NetworkCredential(cfg.SmtpUsername, cfg.SmtpPassword);
        var from = cfg.EmailFrom is { Length: > 0 } f ? f : cfg.SmtpUsername is { Length: > 0 } u ? u : cfg.EmailTo!;
        using var mail = new MailMessage(from, cfg.EmailTo!, "Guardian alert: " + alert.Event,
            $"{alert.Message}\n\nDevice: {DeviceName.Model()}\nTime: {alert.At}");
        smtp.Send(mail);
        return true;
    }

    /// <summary>True when the key has not fired within the last hour, and marks it fired.</summary>
    private static bool TakeThrottle(string key)
    {
        try
        {
            lock (FileGate)
            {
                var stamps = ReadJson<Dictionary<string, long>>(GuardianPaths.NotifyThrottle) ?? new();
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (stamps.TryGetValue(key, out var last) && now - last < ThrottleSeconds) return false;
                stamps[key] = now;
                File.WriteAllText(GuardianPaths.NotifyThrottle, JsonSerializer.Serialize(stamps));
                return true;
            }
        }
        catch (Exception e)
        {
            GuardianLog.Write("alert throttle unreadable: " + e.Message);
            return true;   // better one alert too many than a lost one
        }
    }

    private static List<Alert> ReadOutbox() => ReadJson<List<Alert>>(GuardianPaths.Outbox) ?? new();

    private static void WriteOutbox(IEnumerable<Alert> box)
        => File.WriteAllText(GuardianPaths.Outbox, JsonSerializer.Serialize(box.ToList()));

    private static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (JsonException) { return null; }   // a damaged file starts over
    }
}
