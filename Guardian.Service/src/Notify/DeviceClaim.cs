using Guardian.Service;

namespace GuardianService.Notify;

public static class DeviceClaim
{
    /// <summary>Attaches this device to the signed-in account on the relay. The relay knows the
    /// device by its token and the account by the user token, so bearerJwt and
    /// serviceAccountJson are not needed for this relay.</summary>
    public static (bool ok, string? message) ClaimDevice(string relayUrl, List<string> partnerEmails, string? relayToken, string? deviceId, string? bearerJwt, string? serviceAccountJson, string userToken)
    {
        var (status, text) = GuardianRelay.Post(GuardianRelay.Url(relayUrl, "claim"), relayToken,
            new { user_token = userToken, device_id = deviceId, emails = partnerEmails });
        return GuardianRelay.Ok(status) ? (true, null) : (false, GuardianRelay.ErrorOf(status, text));
    }
}
