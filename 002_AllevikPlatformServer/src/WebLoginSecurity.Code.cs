using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record WebLoginSmsInput(string UserName);
internal sealed record WebLoginCodeInput(string UserName, string Code);

/// <summary>
/// The login code: a user signing in from outside the company network (unless the user card turns
/// two-step sign-in off there, SirketDisindaTwoAuthKapali) gets a six-digit code by e-mail, or by
/// SMS on request, and is signed in only after verify-code. The pending sign-in lives in the
/// session for five minutes.
/// </summary>
internal sealed partial class WebLoginSecurity(ErpDatabaseSettings settings, IWebLoginNetwork network,
    IWebLoginCodeTransport transport, ErpIdentityService identities)
{
    const string Key = "WebLoginChallenge";
    sealed record Challenge(int User, string UserName, int Company, string Language, string Hash, DateTimeOffset Expires, string Email, string Phone);

    /// <summary>
    /// The extra step a sign-in must take before a seat is given, or null when the password is
    /// enough.
    /// </summary>
    internal async Task<object?> Begin(HttpContext context, ErpIdentity user, int company, string language, CancellationToken ct)
    {
        context.Session.Remove(Key);
        var place = await network.Resolve(context, ct);
        if (place.Inside != false) return null;
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        var row = (await SqlRowReader.Read(c, null, "SELECT Email,CepTel,SirketDisindaTwoAuthKapali FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        if (row["SirketDisindaTwoAuthKapali"] is true) return null;
        var challenge = new Challenge(user.Id, user.UserName, company, language, "", DateTimeOffset.UtcNow.AddMinutes(5),
            Convert.ToString(row["Email"])?.Trim() ?? "", Convert.ToString(row["CepTel"])?.Trim() ?? "");
        return await Send(context, challenge, "email", challenge.Email, ct);
    }

    internal async Task<object> SendSms(HttpContext context, WebLoginSmsInput input, CancellationToken ct)
    {
        var challenge = Pending(context, input.UserName);
        return await Send(context, challenge, "sms", challenge.Phone, ct);
    }

    async Task<object> Send(HttpContext context, Challenge challenge, string channel, string destination, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(destination))
            throw new CardRuleException(channel == "sms" ? "Kullanıcı cep telefonu tanımlı değil." : "Kullanıcı e-posta adresi tanımlı değil.", 409);
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        context.Session.SetString(Key, JsonSerializer.Serialize(challenge with { Hash = Hash(code), Expires = DateTimeOffset.UtcNow.AddMinutes(5) }));
        await transport.Send(challenge.Company, channel, destination, code, ct);
        return new { requiresCode = true, channel, destination = Mask(channel, destination), expires = 300 };
    }

    /// <summary>
    /// A right code ends the pending sign-in and gives its user, company and language; a wrong
    /// code answers 400 and keeps the challenge until it expires.
    /// </summary>
    internal async Task<(ErpIdentity Identity, int Company, string Language)> Verify(HttpContext context, WebLoginCodeInput input, CancellationToken ct)
    {
        var challenge = Pending(context, input.UserName);
        if (string.IsNullOrEmpty(input.Code) || !CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(input.Code.Trim())), Encoding.ASCII.GetBytes(challenge.Hash)))
            throw new CardRuleException("Doğrulama kodu hatalı.", 400);
        context.Session.Remove(Key);
        var identity = await identities.FindAsync(challenge.User, ct) ?? throw new ErpAccessDeniedException();
        context.Items["WebLoginVerified"] = true;
        return (identity, challenge.Company, challenge.Language);
    }

    Challenge Pending(HttpContext context, string? userName)
    {
        var text = context.Session.GetString(Key);
        var challenge = text is null ? null : JsonSerializer.Deserialize<Challenge>(text);
        if (challenge is null || challenge.Expires < DateTimeOffset.UtcNow ||
            !string.Equals(challenge.UserName, userName, StringComparison.OrdinalIgnoreCase))
            throw new CardRuleException("Doğrulama süresi doldu. Yeniden giriş yapın.", 401);
        return challenge;
    }

    static string Hash(string code) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    /// <summary>
    /// "ali.veli@firma.com" shows as "al******@firma.com", a phone number keeps its last four
    /// digits.
    /// </summary>
    internal static string Mask(string channel, string destination)
    {
        if (channel == "email")
        {
            var at = destination.IndexOf('@');
            if (at < 0) return new string('*', destination.Length);
            var keep = Math.Min(2, at);
            return destination[..keep] + new string('*', at - keep) + destination[at..];
        }
        var digits = destination.Where(char.IsAsciiDigit).ToArray();
        return digits.Length <= 4 ? new string('*', digits.Length)
            : new string('*', digits.Length - 4) + new string(digits[^4..]);
    }
}
