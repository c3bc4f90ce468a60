/*
 * Sends one-time login codes by email or SMS, classifies client IP addresses, counts and locks
 * repeated failed login attempts, and maps the SMS-send and code-verify endpoints. The code
 * transport first tries the shared message settings row. It falls back to a row from the company's
 * own database, and one private sender does all delivery from whichever row it gets. Both mapped
 * endpoints run inside the attempt filter. The filter reads and saves per-key failure state under
 * a lease from the attempt store, and it sees the handler's status code to decide whether the call
 * counts as a failure.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Serves two callers: Send handles company logins, and SendShared handles membership codes and
/// uses only the system database's shared row.
/// </summary>
internal sealed class WebLoginCodeTransport(SqlCompanyCatalog companies, ErpDatabaseSettings settings, IHttpClientFactory clients, ISharedLoginMessages? shared = null, MailAudit? audit = null) : IWebLoginCodeTransport, IMembershipLoginCodeTransport
{
	public async Task Send(int company, string channel, string recipient, string code, CancellationToken ct)
	{
		using var mailScope = MailAudit.Scope(new MailAuditContext(company,
			audit?.Context().UserId, "Giriş doğrulama kodu", null, "", "", "", null, null, null));
		// A shared row takes priority, and the company database is read only when the shared
		// source is absent or returns no row.
		if (shared is not null)
		{
			var row = await shared.Row(ct);
			if (row is not null)
			{
				await SendRow(row, channel, recipient, code, ct);
				return;
			}
		}
		var (connection, _) = await companies.ResolveAsync(company, ct);
		using var database = new SqlConnection(connection);
		await database.OpenAsync(ct);
		var rows = await SqlRowReader.Read(database, null,
			"SELECT TOP(1) MailSunucu,MailPort,MailSsl,MailUseDefaultCredentials,MailKullaniciAdi,MailParola,MailAdresi,SmsEntegrasyonTuru,SmsMutluCellUserName,SmsMutluCellParola,SmsOrganizatorBaslik FROM dbo.TopluMesajParametreleri ORDER BY Id",
			settings.CommandTimeoutSeconds, ct);
		// TOP(1) yields at most one row, so this check only rejects a company with no message
		// settings, as a 409.
		if (rows.Count != 1)
			throw new CardRuleException("ERP toplu mesaj bağlantı tanımları bulunamadı.", 409);
		await SendRow(rows[0], channel, recipient, code, ct);
	}

	public async Task SendShared(string channel, string recipient, string code, CancellationToken ct)
	{
		using var mailScope = MailAudit.Scope((audit?.Context() ?? new MailAuditContext(null, null, "Üyelik doğrulama kodu", null, "", "", "", null, null, null)) with { Operation = "Üyelik doğrulama kodu" });
		// Reads the newest row by Id that has no company code, whereas Send takes the lowest Id in
		// the company database.
		using var database = new SqlConnection(settings.SystemConnectionString);
		await database.OpenAsync(ct);
		var rows = await SqlRowReader.Read(database, null,
			"SELECT TOP(1) * FROM dbo.TopluMesajParametreleri WHERE SirketKodu IS NULL ORDER BY Id DESC",
			settings.CommandTimeoutSeconds, ct);
		if (rows.Count != 1)
			throw new CardRuleException("Yönetim panelinden ortak Email ve SMS servisi ayarlarını tanımlayın.", 409);
		await SendRow(rows[0], channel, recipient, code, ct);
	}

	private async Task SendRow(Dictionary<string, object?> r, string channel, string recipient, string code, CancellationToken ct)
	{
		// The channel is checked before any settings are used, and only the exact lowercase values
		// pass.
		if (channel is not ("email" or "sms"))
			throw new CardRuleException("Doğrulama kanalı geçersiz.", 400);
		var message = "Allevik ERP giriş kodunuz: " + code + ". Kod 5 dakika geçerlidir. Kodu kimseyle paylaşmayın.";
		if (channel == "email")
		{
			var to = ReportMailTransport.Parse(recipient);
			if (to.Length != 1)
				throw new CardRuleException("Kullanıcı e-posta adresi geçersiz.", 400);
			// A missing port becomes 0 and fails the 1–65535 range check, so the row is reported
			// as incomplete configuration.
			var port = Convert.ToInt32(r.GetValueOrDefault("MailPort") ?? 0);
			if (string.IsNullOrEmpty(Text("MailSunucu")) || port is < 1 or > 65535)
				throw new CardRuleException("ERP e-posta bağlantısı eksik.", 409);
			using var mail = new MailMessage { From = new MailAddress(Text("MailAdresi")), Subject = "Allevik ERP giriş kodu", Body = message, BodyEncoding = Encoding.UTF8, SubjectEncoding = Encoding.UTF8 };
			mail.To.Add(to[0]);
			// The `is true` patterns treat null or database-null flags as false.
			using var smtp = new SmtpClient(Text("MailSunucu"), port) { EnableSsl = r["MailSsl"] is true, UseDefaultCredentials = r["MailUseDefaultCredentials"] is true };
			if (!smtp.UseDefaultCredentials)
				smtp.Credentials = new NetworkCredential(Text("MailKullaniciAdi"), Text("MailParola"));
			// Caps the SMTP send at 30 seconds while still honouring the caller's cancellation.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			timeout.CancelAfter(TimeSpan.FromSeconds(30));
			if (audit is null) await smtp.SendMailAsync(mail, timeout.Token);
			else await audit.Deliver(mail, () => smtp.SendMailAsync(mail, timeout.Token), ct);
			return;
		}
		// SMS needs integration type 1 and a non-blank user name, password and sender header; a
		// missing type defaults to -1 and is rejected.
		if (Convert.ToInt32(r.GetValueOrDefault("SmsEntegrasyonTuru") ?? -1) != 1 || new[] { Text("SmsMutluCellUserName"), Text("SmsMutluCellParola"), Text("SmsOrganizatorBaslik") }.Any(string.IsNullOrWhiteSpace))
			throw new CardRuleException("ERP Netgsm bağlantısı veya gönderici başlığı tanımlanmamış.", 409);
		var phone = Phone(recipient);
		using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.netgsm.com.tr/sms/rest/v2/send");
		// Basic authentication carries "user:password" encoded as UTF-8, then Base64.
		request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Text("SmsMutluCellUserName") + ":" + Text("SmsMutluCellParola"))));
		request.Content = JsonContent.Create(new { msgheader = Text("SmsOrganizatorBaslik"), messages = new[] { new { msg = message, no = phone } }, encoding = "TR", iysfilter = "0" });
		using var response = await clients.CreateClient("login-messages").SendAsync(request, ct);
		if (!response.IsSuccessStatusCode)
			throw new CardRuleException("Netgsm giriş kodunu gönderemedi.", 503);
		var body = await response.Content.ReadAsStringAsync(ct);
		using var parsed = JsonDocument.Parse(body);
		// An HTTP success status is not enough: the JSON body must also carry a "code" property
		// equal to "00".
		if (!parsed.RootElement.TryGetProperty("code", out var status) || status.GetString() != "00")
			throw new CardRuleException("Netgsm giriş kodunu kabul etmedi. ERP bağlantı tanımlarını kontrol edin.", 503);

		// Missing keys and null values become an empty string, and every value is trimmed.
		string Text(string k) => Convert.ToString(r.GetValueOrDefault(k))?.Trim() ?? "";
	}

	/// <summary>
	/// Reduces a number to ten national digits starting with 5. For example, "+90 532 123 45 67"
	/// gives 905321234567, which is twelve digits starting with 90, so it becomes 5321234567.
	/// "0532…" has eleven digits and loses its leading 0.
	/// </summary>
	internal static string Phone(string value)
	{
		var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
		if (digits.Length == 12 && digits.StartsWith("90")) digits = digits[2..];
		if (digits.Length == 11 && digits[0] == '0') digits = digits[1..];
		if (digits.Length != 10 || digits[0] != '5') throw new CardRuleException("Kullanıcı cep telefonu geçersiz.", 400);
		return digits;
	}
}

internal sealed partial class WebLoginNetwork(IHttpClientFactory clients, IMemoryCache cache, WebLoginSecurityStore store) : IWebLoginNetwork
{
	private readonly IHttpClientFactory clients = clients;
	private readonly IMemoryCache cache = cache;
	private readonly WebLoginSecurityStore store = store;
	private static readonly SemaphoreSlim DiscoveryGate = new(1, 1);

	internal static IPAddress? Normalize(IPAddress? ip) => ip?.IsIPv4MappedToIPv6 == true ? ip.MapToIPv4() : ip;
	internal static bool Public(IPAddress ip)
	{
		ip = Normalize(ip)!;
		var raw = ip.GetAddressBytes();
		if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
			return false;
		if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			return raw[0] is not 0 and not 10 and not 127 && raw[0] < 224 &&
				!(raw[0] == 169 && raw[1] == 254) && !(raw[0] == 172 && raw[1] is >= 16 and <= 31) && !(raw[0] == 192 && raw[1] == 168) && !(raw[0] == 100 && raw[1] is >= 64 and <= 127);
		return !ip.IsIPv6LinkLocal && !ip.IsIPv6Multicast && !ip.IsIPv6SiteLocal && (raw[0] & 0xfe) != 0xfc;
	}
}

internal sealed class WebLoginAttemptFilter(WebLoginAttemptStore store) : IEndpointFilter
{
	internal static bool InvalidUserName(string? value) => value is not null &&
		(value.Length > 100 || value.Contains("--", StringComparison.Ordinal) ||
			value.Contains("/*", StringComparison.Ordinal) || value.Contains("*/", StringComparison.Ordinal) ||
			value.Any(char.IsControl));
	/// <summary>
	/// Exact, case-sensitive path matches; every other path bypasses counting entirely.
	/// </summary>
	internal static bool Protected(PathString path) => path.Value is
		"/api/auth/login" or "/api/auth/erp-login" or "/api/auth/verify-code" or "/api/auth/send-sms-code" or "/api/licensing/activate" or "/api/auth/unlock" or "/api/installation/update" or "/api/installation/complete" or "/api/licensing/center-login" or "/api/licensing/center-activate" or "/api/log-workspace/navigation/unlock";
	public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
	{
		var context = invocation.HttpContext;
		if (!Protected(context.Request.Path)) return await next(invocation);
		// The user name is taken by reflection from the first endpoint argument that has a
		// UserName property.
		var request = invocation.Arguments.FirstOrDefault(a => a?.GetType().GetProperty("UserName") is not null);
		var attempted = request?.GetType().GetProperty("UserName")?.GetValue(request) as string;
		var invalidUserName = InvalidUserName(attempted);
		// Truncation bounds the key length. The invalid flag was computed first, so a
		// 150-character name is still rejected.
		if (attempted?.Length > 100) attempted = attempted[..100];
		// The counter key falls back in order to the erpUserId claim, the remote address in IPv6
		// form, and finally "local".
		var raw = attempted ?? context.User.FindFirst("erpUserId")?.Value ?? context.Connection.RemoteIpAddress?.MapToIPv6().ToString() ?? "local";
		// Center licensing endpoints count in their own scope, so their failures never lock ERP
		// logins for the same name.
		var scope = context.Request.Path.Value is "/api/licensing/center-login" or "/api/licensing/center-activate" ? "center" : "erp";
		var key = WebLoginAttemptStore.Key(scope, raw);
		await using var lease = await store.Acquire(key, context.RequestAborted);
		var state = store.Read(key);
		var now = DateTimeOffset.UtcNow;
		// An active lock answers immediately without running the endpoint, and it is audited as
		// blocked.
		if (state.Until > now)
		{
			await store.Audit(context, attempted, "blocked", state);
			return Locked(state, context);
		}
		// Invalid names never reach the endpoint but are answered as a 401, so they still count as
		// a failure.
		var result = invalidUserName ? Results.Problem(statusCode: 401, detail: "Kullanıcı adı veya parola hatalı.") : await next(invocation);
		var status = (result as IStatusCodeHttpResult)?.StatusCode ?? 200;
		// When downstream code sets this item, a 401, 403 or 400 is not counted as a failure, and
		// the stored counters reset. For verify-code only, a 400 also counts as a failed attempt.
		var passwordAccepted = context.Items["WebLoginPasswordAccepted"] is true;
		var failed = !passwordAccepted &&
			(status is 401 or 403 || (context.Request.Path == "/api/auth/verify-code" && status == 400));
		if (failed)
		{
			// If the updated state carries a lock end time, the endpoint's own response is
			// replaced by the 429.
			state = WebLoginAttemptStore.Failure(state, DateTimeOffset.UtcNow);
			await store.Save(key, state);
			await store.Audit(context, attempted, state.Until is null ? "failed" : "locked", state);
			if (state.Until is not null) return Locked(state, context);
		}
		else if (passwordAccepted || status is >= 200 and < 300)
			await store.Save(key, new WebLoginAttemptStore.State(0, 0, null));
		return result;
	}
	private static IResult Locked(WebLoginAttemptStore.State current, HttpContext context)
	{
		// Remaining time is rounded up with a floor of 1: 2.3 seconds left gives 3, and an
		// already-passed end time gives 1.
		var seconds = Math.Max(1, (int)Math.Ceiling((current.Until!.Value - DateTimeOffset.UtcNow).TotalSeconds));
		context.Response.Headers.RetryAfter = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
		return Results.Json(new { title = "Web App", error = "login_locked", message = "Giriş geçici olarak kilitlendi. " + seconds + " saniye sonra yeniden deneyin.", seconds, currentTime = current.Until }, statusCode: 429);
	}
}

internal static class WebLoginEndpoints
{
	internal static void Map(WebApplication app)
	{
		// Rule errors keep their own status, access denial becomes 403, and database, HTTP or
		// cancellation failures are logged and become 503.
		app.MapPost("/api/auth/send-sms-code", async (WebLoginSmsInput input, HttpContext context, WebLoginSecurity security, CancellationToken ct) =>
		{
			// no-store keeps browsers and proxies from caching code-related responses.
			context.Response.Headers.CacheControl = "no-store";
			try { return Results.Ok(await security.SendSms(context, input, ct)); }
			catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
			catch (ErpAccessDeniedException) { return Results.StatusCode(StatusCodes.Status403Forbidden); }
			catch (Exception ex) when (ex is SqlException or HttpRequestException or OperationCanceledException)
			{ WebAppAudit.RecordFailure(ex); return Results.Problem(statusCode: 503, detail: "SMS gönderilemedi. Yeniden giriş yapın."); }
		}).AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");

		app.MapPost("/api/auth/verify-code", async (WebLoginCodeInput input, HttpContext context, WebLoginSecurity security, FormMenu menu, WebLicenseSessions sessions, CancellationToken ct) =>
		{
			context.Response.Headers.CacheControl = "no-store";
			try
			{
				var (identity, company, companyName) = await security.Verify(context, input, ct);
				CompanyChoice? choice = null;
				// A company number of 0 or less skips company preparation, and the seat is then
				// signed in with no company.
				if (company > 0) choice = await menu.GirisHazirlaAsync(identity, company, companyName, ct);
				var seat = await sessions.SignIn(context, identity, choice?.Id, ct);
				// A refused seat clears the session state prepared above before answering 409.
				if (!seat.Allowed)
				{
					menu.OturumuTemizle();
					return Results.Problem(statusCode: 409, detail: "Kullanıcı lisansı dolu. Yeniden giriş yapın.");
				}
				return Results.Ok(new { company = choice, user = identity.DisplayName });
			}
			catch (AutomaticUpdateAdmissionException ex) { menu.OturumuTemizle(); return Results.Problem(statusCode: 409, detail: ex.Message); }
			catch (CardRuleException ex) { if (context.Items["WebLoginVerified"] is true) menu.OturumuTemizle(); return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
			catch (ErpAccessDeniedException) { menu.OturumuTemizle(); return Results.StatusCode(StatusCodes.Status403Forbidden); }
			catch (SqlException ex) { WebAppAudit.RecordFailure(ex); menu.OturumuTemizle(); return Results.Problem(statusCode: 503, detail: "Giriş doğrulanamadı. Yeniden deneyin.", extensions: new Dictionary<string, object?> { ["traceId"] = context.TraceIdentifier }); }
		}).AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");
	}
}
