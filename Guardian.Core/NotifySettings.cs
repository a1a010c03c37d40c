using System.Text.Json.Serialization;

namespace Guardian.Core;

/// <summary>Where alerts go: a webhook, SMTP mail, and the relay the device is enrolled with.</summary>
public sealed class NotifySettings
{
    public string? PartnerLabel { get; set; }
    public string? WebhookUrl { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseSsl { get; set; } = true;
    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }
    public string? EmailFrom { get; set; }
    public string? EmailTo { get; set; }

    public string RelayUrl { get; set; } = "https://relay.guardian-family.example/functions/v1";
    public string? RelayDeviceId { get; set; }
    public string? RelayDeviceToken { get; set; }
    public List<RelayPartner> RelayPartners { get; set; } = new();

    /// <summary>Optional credentials handed to the device claim; the relay's claim doesn't use them.</summary>
    public string? BearerJwt { get; set; }
    public string? ServiceAccountJson { get; set; }

    [JsonIgnore] public bool RelayEnrolled => !string.IsNullOrWhiteSpace(RelayDeviceToken);

    [JsonIgnore]
    public bool Enabled => !string.IsNullOrWhiteSpace(WebhookUrl)
        || (!string.IsNullOrWhiteSpace(SmtpHost) && !string.IsNullOrWhiteSpace(EmailTo))
        || RelayEnrolled;

    [JsonIgnore] public List<string> PartnerEmails => RelayPartners.Select(p => p.Email).ToList();
}

public sealed class RelayPartner
{
    public string Email { get; set; } = "";
    public bool Verified { get; set; }
    /// <summary>"guardian" or "member".</summary>
    public string Role { get; set; } = "guardian";
}
