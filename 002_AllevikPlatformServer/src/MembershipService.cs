/*
 * Handles membership registration and sign-in through one-time codes sent by email or SMS, then
 * admits a verified account into an ERP session that holds a license seat. Register and Login
 * first discard any existing session, then either issue a code through Challenge or go straight to
 * Admit. Verify checks a submitted code, records email or phone verification, and then calls
 * Admit. Each challenge is tied to the browser by a random binding string kept in session state.
 * Only hashes of that binding and of the code are stored. Admit stages the account id and stamp
 * claims that ResolveCurrent later checks on each request.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class MembershipService(MembershipStore store, MembershipUsers users, IMembershipLoginCodeTransport transport,
    ErpIdentityService identities, WebLicenseSessions sessions, WebLoginSecurity loginSecurity, MembershipConfiguration config, MembershipCompanySetup setup)
{
    /// <summary>
    /// Admit writes AccountClaim and StampClaim into the sign-in claims, and ResolveCurrent reads
    /// them back; Binding is the session key that holds the per-browser challenge binding.
    /// </summary>
    internal const string AccountClaim = "membershipAccount", StampClaim = "membershipStamp"; private const string Binding = "MembershipChallengeBinding";
    /// <summary>
    /// SHA-256 over the UTF-8 bytes; used for code and binding hashes, so neither value is stored
    /// in plain form.
    /// </summary>
    private static byte[] Hash(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));
    /// <summary>
    /// Gives the calendar date in the Europe/Istanbul zone, against which membership end dates are
    /// compared.
    /// </summary>
    internal static DateOnly Today() => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
        TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul")));

    internal async Task<MembershipAccount> Current(HttpContext context, CancellationToken ct) =>
        await ResolveCurrent(store, context.User, ct);

    /// <summary>
    /// Every failure ends in ErpAccessDeniedException. Comparing the stamp means that once an
    /// account's Stamp changes in the store, every cookie carrying the old stamp is rejected.
    /// </summary>
    internal static async Task<MembershipAccount> ResolveCurrent(MembershipStore store, ClaimsPrincipal principal, CancellationToken ct)
    {
        if (principal.Identity?.IsAuthenticated != true || !int.TryParse(principal.FindFirstValue(AccountClaim), out var id))
            throw new ErpAccessDeniedException();
        var account = await store.Account(id, ct) ?? throw new ErpAccessDeniedException();
        if (!account.Active || !account.CompanyActive || !account.EmailVerified ||
            principal.FindFirstValue(StampClaim) != account.Stamp.ToString("D"))
            throw new ErpAccessDeniedException();
        return account;
    }

    internal async Task<object> Register(HttpContext context, MembershipRegistration input, CancellationToken ct)
    {
        // Releases the seat, signs out of both the default and company-setup schemes and clears
        // the session, so the new account inherits nothing from a previous user, including an old
        // binding.
        await sessions.Release(context, ct);
        await context.SignOutAsync();
        await context.SignOutAsync("MembershipCompanySetup");
        context.Session.Clear();
        var id = await store.Register(input, ct);
        var account = await store.Account(id, ct)!;
        // The account row is already saved when delivery fails, so known send errors become a 503
        // telling the user to request a new code through login.
        try { return await Challenge(context, account!, "verifyEmail", ct); }
        catch (Exception cause) when (cause is CardRuleException or System.Net.Mail.SmtpException or HttpRequestException or System.Text.Json.JsonException)
        {
            throw new CardRuleException("Üyelik kaydı oluşturuldu ancak doğrulama e-postası gönderilemedi. Servis tanımları düzeltildikten sonra Giriş Yap üzerinden yeniden doğrulama kodu isteyin.", 503);
        }
    }

    internal async Task<object> Login(HttpContext context, MembershipLogin input, CancellationToken ct)
    {
        await sessions.Release(context, ct);
        await context.SignOutAsync();
        await context.SignOutAsync("MembershipCompanySetup");
        context.Session.Clear();
        // An unknown or inactive account gets the same 401 text as a wrong password.
        var account = await store.ByEmail(input.Email, ct);
        if (account is null || !account.Active || !account.CompanyActive) throw new CardRuleException("Giriş bilgileri geçersiz.", 401);
        // SMS login does not check the password; it needs both email and phone to be verified.
        if (input.Channel == "sms")
        {
            if (!account.EmailVerified || !account.PhoneVerified || account.Phone is null)
                throw new CardRuleException("SMS girişi için e-posta ve telefon doğrulanmış olmalıdır.", 401);
            return await Challenge(context, account, "smsLogin", ct);
        }
        // The password is checked before the email-verified test, so a fresh verifyEmail code is
        // only sent to someone who knows the password. Any channel other than sms, verifyPhone or
        // email fails with 400 only after these checks.
        if (!MembershipPassword.Verify(input.Password, account.PasswordHash)) throw new CardRuleException("Giriş bilgileri geçersiz.", 401);
        if (!account.EmailVerified) return await Challenge(context, account, "verifyEmail", ct);
        if (input.Channel == "verifyPhone") return await Challenge(context, account, "verifyPhone", ct);
        if (input.Channel != "email") throw new CardRuleException("Giriş yöntemi geçersiz.", 400);
        return await Admit(context, account, ct);
    }

    private async Task<object> Challenge(HttpContext context, MembershipAccount account, string purpose, CancellationToken ct)
    {
        var sms = purpose is "smsLogin" or "verifyPhone"; var destination = sms ? account.Phone : account.Email;
        if (string.IsNullOrWhiteSpace(destination)) throw new CardRuleException("Hesabınızda telefon tanımlı değil.", 400);
        // The serializable transaction with UPDLOCK,HOLDLOCK makes the 60-second throttle check
        // and the insert atomic per account, so two concurrent requests cannot both pass.
        using var db = await store.Connect(ct); using var tx = await db.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct) as Microsoft.Data.SqlClient.SqlTransaction;
        if ((await store.Rows(db, tx, "SELECT Id FROM dbo.WebMembershipChallenge WITH(UPDLOCK,HOLDLOCK) WHERE AccountId=@account AND CreatedAt>DATEADD(second,-60,SYSUTCDATETIME())",
            ct, ("@account", account.Id))).Count > 0) throw new CardRuleException("Yeni kod için 60 saniye bekleyin.", 429);
        // Uniform in 0–999999 and zero-padded, e.g. 42 becomes "000042".
        var id = Guid.NewGuid(); var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        // An existing binding is reused so repeated requests from one browser share it; otherwise
        // 32 random bytes give 64 hex characters.
        var binding = context.Session.GetString(Binding) ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        context.Session.SetString(Binding, binding);
        // Consumes every open challenge for the account, so only the newest code can work; it
        // expires after 5 minutes, matching expires = 300. Verify must rebuild exactly this id(N)
        // + code + binding string.
        await store.Execute(db, tx,
            "UPDATE dbo.WebMembershipChallenge SET Consumed=1 WHERE AccountId=@account AND Consumed=0; INSERT dbo.WebMembershipChallenge(Id,AccountId,Purpose,CodeHash,BindingHash,ExpiresAt) VALUES(@id,@account,@purpose,@hash,@binding,DATEADD(minute,5,SYSUTCDATETIME()))",
            ct, ("@id", id), ("@account", account.Id), ("@purpose", purpose), ("@hash", Hash($"{id:N}{code}{binding}")), ("@binding", Hash(binding)));
        // Committing before delivery keeps locks off during the network send; the row stays
        // unusable until Ready=1 is set.
        await store.Audit(db, tx, account.Id, account.CompanyId, "Doğrulama kodu istendi", null, ct); await tx.CommitAsync(ct);
        using var auditScope = MailAudit.Scope(new(null, account.ErpUserId, "Üyelik doğrulama kodu", null, "", "", "", null,
            account.CompanyId, account.Id));
        // If sending throws, this row is never marked ready and the earlier challenges are already
        // consumed, while the 60-second throttle still counts it.
        await transport.SendShared(sms ? "sms" : "email", destination!, code, ct);
        // Runs outside the transaction; the Consumed=0 guard leaves the row unready if a newer
        // challenge has replaced it in the meantime.
        await store.Execute(db, null, "UPDATE dbo.WebMembershipChallenge SET Ready=1 WHERE Id=@id AND Consumed=0", ct, ("@id", id));
        return new { ok = true, challengeId = id, channel = sms ? "sms" : "email", destination = WebLoginSecurity.Mask(sms ? "sms" : "email", destination!), expires = 300 };
    }

    internal async Task<object> Verify(HttpContext context, MembershipCode input, CancellationToken ct)
    {
        var binding = context.Session.GetString(Binding);
        // Requires the session binding set by Challenge and exactly six ASCII digits.
        if (binding is null || input.Code is not { Length: 6 } || input.Code.Any(c => !char.IsAsciiDigit(c)))
            throw new CardRuleException("Altı haneli doğrulama kodunu girin.", 400);
        int accountId; string purpose;
        using (var db = await store.Connect(ct)) using (var tx = await db.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct) as Microsoft.Data.SqlClient.SqlTransaction)
        {
            // A wrong browser, an expired, unready or used challenge, or five prior attempts all
            // produce the same 401.
            var rows = await store.Rows(db, tx, "SELECT AccountId,Purpose,CodeHash FROM dbo.WebMembershipChallenge WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND BindingHash=@binding AND Ready=1 AND Consumed=0 AND Attempts<5 AND ExpiresAt>SYSUTCDATETIME()",
                ct, ("@id", input.ChallengeId), ("@binding", Hash(binding)));
            var row = rows.SingleOrDefault() ?? throw new CardRuleException("Kod geçersiz veya süresi dolmuş.", 401);
            // Constant-time comparison of the stored hash with one rebuilt from the same inputs as
            // in Challenge.
            var matches = CryptographicOperations.FixedTimeEquals((byte[])row["CodeHash"], Hash(input.ChallengeId.ToString("N") + input.Code + binding));
            // Every attempt increments Attempts, and a match also consumes the row, so a code
            // works once and a challenge dies after five wrong tries.
            await store.Execute(db, tx, "UPDATE dbo.WebMembershipChallenge SET Attempts=Attempts+1,Consumed=@consumed WHERE Id=@id",
                ct, ("@id", input.ChallengeId), ("@consumed", matches));
            accountId = Convert.ToInt32(row["AccountId"]); purpose = (string)row["Purpose"];
            // Commits the attempt count before throwing; otherwise disposing the transaction would
            // roll it back and wrong guesses would go uncounted.
            if (!matches) { await tx.CommitAsync(ct); throw new CardRuleException("Kod hatalı.", 401); }
            var accountRows = await store.Rows(db, tx, "SELECT Name,Email,Phone,CompanyId FROM dbo.WebMembershipAccount WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND Active=1", ct, ("@id", accountId));
            var account = accountRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Email verification also provisions the ERP user in the same transaction. An smsLogin
            // purpose only audits and admits.
            if (purpose == "verifyEmail")
            {
                await store.Execute(db, tx, "UPDATE dbo.WebMembershipAccount SET EmailVerified=1 WHERE Id=@id", ct, ("@id", accountId));
                await users.Provision(db, tx, accountId, (string)account["Name"], (string)account["Email"], account["Phone"] as string, ct);
            }
            if (purpose == "verifyPhone")
                await store.Execute(db, tx, "UPDATE dbo.WebMembershipAccount SET PhoneVerified=1 WHERE Id=@id", ct, ("@id", accountId));
            await store.Audit(db, tx, accountId, Convert.ToInt32(account["CompanyId"]), "Hesap doğrulandı", accountId, ct);
            await tx.CommitAsync(ct);
        }
        // Removing the binding makes the next challenge start a fresh one.
        context.Session.Remove(Binding);
        // Reloads the account after commit so Admit sees the new verification flags and ErpUserId.
        return await Admit(context, await store.Account(accountId, ct), ct);
    }

    private async Task<object> Admit(HttpContext context, MembershipAccount account, CancellationToken ct)
    {
        // Admission stops at the first check that fails: payment overdue, then end date passed
        // (e.g. EndsOn yesterday), then owner setup, then missing dates, then
        // MembershipAdmissions.
        if (!account.Active || !account.CompanyActive || !account.EmailVerified || account.ErpUserId is null) throw new CardRuleException("Hesap etkin veya doğrulanmış değil.", 403);
        if (account.PaymentOverdue) return new { ok = false, error = "membership_locked", paymentPageRequired = true, paymentUrl = config.PaymentUrl,
            message = "Üyelik hesabı ödeme gecikmesi nedeniyle kilitli." };
        if (account.EndsOn is { } overdueEndsOn && overdueEndsOn < Today())
            return new { ok = false, error = "membership_locked", paymentPageRequired = true, paymentUrl = config.PaymentUrl,
                message = "Üyelik hesabının süresi dolmuş." };
        // Only owners are sent to company setup, and only when setup.Required reports it is
        // needed.
        if (account.Owner && await setup.Required(account, ct))
        {
            await setup.Begin(context, account, ct);
            return new { ok = false, error = "membership_company_setup", setupRequired = true,
                setupUrl = "/membership.html?view=company-setup" };
        }
        if (account.StartsOn is not { } startsOn || account.EndsOn is not { } endsOn)
            return new { ok = false, error = "membership_pending",
                message = "Üyelik tarihleri yönetici tarafından tanımlanmalıdır." };
        var term = new MembershipTerm(account.CompanyActive, startsOn, endsOn, account.PaymentOverdue);
        var admission = MembershipAdmissions.Evaluate(term, Today());
        if (!admission.Allowed)
            return new { ok = false, error = "membership_locked", paymentPageRequired = admission.PaymentPageRequired,
                paymentUrl = config.PaymentUrl,
                message = "Üyelik hesabı kilitli. Üyelik süresi ve ödeme durumunu kontrol edin." };
        var user = await identities.FindAsync(account.ErpUserId.Value, ct) ?? throw new ErpAccessDeniedException();
        // A non-null result means the ERP user would need a separate code step, which this flow
        // rejects with 409.
        if (await loginSecurity.Begin(context, user, 0, "tr", ct) is not null)
            throw new CardRuleException("Bu üyelik ERP kullanıcısında ayrıca eski giriş kodu kuralı tanımlı. Üyelik doğrulama akışıyla uyumlu olarak yönetici tarafından düzenlenmelidir.", 409);
        // Depends on a ServerLicenseDecision stored earlier in the request; its package is
        // replaced with the account's.
        if (context.Items["webLicenseDecision"] is not ServerLicenseDecision decision) throw new CardRuleException("Giriş lisansı doğrulanamadı.", 503);
        context.Items["webLicenseDecision"] = decision with { WebPackage = account.Package };
        // Releases and clears again right before sign-in so the staged claims go onto a clean
        // session.
        await sessions.Release(context, ct); context.Session.Clear();
        context.Items["membershipClaims"] = new[] { new Claim(AccountClaim, account.Id.ToString()), new Claim(StampClaim, account.Stamp.ToString("D")) };
        // A refused seat fails with 409.
        var seat = await sessions.SignIn(context, user, null, ct); if (!seat.Allowed) throw new CardRuleException("Kullanıcı lisansı dolu.", 409);
        using var db = await store.Connect(ct); using var tx = await db.BeginTransactionAsync(ct) as Microsoft.Data.SqlClient.SqlTransaction;
        await store.Audit(db, tx, account.Id, account.CompanyId, "Üyelik girişi başarılı", account.Id, ct); await tx.CommitAsync(ct);
        return new { ok = true, account.Name, account.Owner };
    }
}

/// <summary>
/// Reconfirms the signed-in member's password for the session layer; any access denial from Current
/// becomes false instead of an exception.
/// </summary>
internal sealed class MembershipSessionPassword(MembershipService service) : IWebSessionPasswordVerifier
{
    public async Task<bool> Verify(HttpContext context, int user, string password, CancellationToken ct)
    {
        try
        {
            var account = await service.Current(context, ct);
            // The ERP user id must match too, so a password for another account's user is
            // rejected.
            return account.ErpUserId == user && MembershipPassword.Verify(password, account.PasswordHash);
        }
        catch (ErpAccessDeniedException) { return false; }
    }
    /// <summary>
    /// Decisions about public routes are left to MembershipBootstrap.
    /// </summary>
    public bool PublicRoute(string method, PathString path) => MembershipBootstrap.PublicRoute(method, path);
}
