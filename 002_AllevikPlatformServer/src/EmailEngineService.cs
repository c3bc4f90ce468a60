/*
 * Serves the web API for mail report queries, tasks, event tasks and the company mail service
 * setting. Map binds each route to a method, and Result turns SQL errors 207 and 208 into a 409.
 * Handlers call Access to pick the ERP program and check rights, then match the client's scope and
 * record version against fresh values so stale screens are rejected. Writes either go through
 * WriteStore, which re-checks rights inside the store's transaction, or open their own
 * serializable transaction and write a business log before commit. Sends and previews go to
 * MailReportDispatcher under a per-company session lease.
 */
namespace Allevik.Platform.Server;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Allevik.Platform.Application;

/// <summary>
/// Constructor parameters are copied into the fields below; every instance method reads them and
/// none reassigns them.
/// </summary>
internal sealed class EmailEngineService(FormMenu menu, ErpIdentityService identities, AccountingAuditService authorization, ErpDatabaseSettings settings, MailReportDispatcher dispatcher, IHttpContextAccessor accessor, IServiceProvider services)
{
	/// <summary>
	/// Supplies the current user (AktifKullanici), the company and system connections and the
	/// UyelikEtkin flag; YukleAsync is awaited only inside Access, and only for kind "queries".
	/// </summary>
	private FormMenu menu = menu;
	private ErpIdentityService identities = identities;
	private AccountingAuditService authorization = authorization;
	private ErpDatabaseSettings settings = settings;
	private MailReportDispatcher dispatcher = dispatcher;
	private IHttpContextAccessor accessor = accessor;
	private IServiceProvider services = services;
	/// <summary>
	/// Resolves the program code for kind, lets authorization.Access build the BankContext and
	/// read-only flag for that program, then requires the user's right to the operation on the same
	/// program. Kind "service" is fixed to program "98-016"; every other kind maps through
	/// EmailEngineStore.Program. requireAmounts is passed straight through.
	/// </summary>
	private async Task<(BankContext Context, bool ReadOnly)> Access(string kind, string operation, CancellationToken ct, bool requireAmounts = false)
	{
		string program = kind is "service" ? "98-016" : EmailEngineStore.Program(kind);
		if (kind is "queries")
		{
			await menu.YukleAsync(ct);
			// A user without the right on the queries program but with it on "36-002" is
			// authorized through "36-002" instead. For example, no right on Program("queries") and
			// a right on "36-002" switches the program; a right on both keeps the queries program.
			if (!await identities.CustomerPermission(menu.AktifKullanici, operation, ct, program) && await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "36-002"))
			{
				program = "36-002";
			}
		}
		// For "Oku" no per-operation check follows, so authorization.Access is the only gate for
		// reads.
		var (Context, ReadOnly) = await authorization.Access(program, ct, requireAmounts);
		if (operation != "Oku" && !await identities.CustomerPermission(menu.AktifKullanici, operation, ct, program))
		{
			throw new ErpAccessDeniedException();
		}
		return (Context, ReadOnly);
	}
	/// <summary>
	/// Reports whether the current user holds operation on the kind's program; for queries a right
	/// on "36-002" also counts, the same fallback Access uses. Only List calls it, to fill the
	/// permission flags.
	/// </summary>
	private async Task<bool> Can(string kind, string operation, CancellationToken ct)
	{
		return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, EmailEngineStore.Program(kind)) || kind is "queries" && await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "36-002");
	}
	/// <summary>
	/// Builds a store with a callback that takes the store's transaction and demands the program
	/// right on the company connection, so the check runs inside the same transaction as the write.
	/// The system connection is opened only to pass its database name to Demand.
	/// </summary>
	private EmailEngineStore WriteStore(Microsoft.Data.SqlClient.SqlConnection c, BankContext context, string kind, string operation)
		=> new EmailEngineStore(c, context, settings.CommandTimeoutSeconds, async (tx, ct) =>
		{
			using var system = menu.SistemBaglantisiOlustur();
			await system.OpenAsync(ct);
			string program = EmailEngineStore.Program(kind);
			// Same fallback as Access: without the right on the queries program, the demand is
			// made against "36-002".
			if (kind is "queries" && !await identities.CustomerPermission(menu.AktifKullanici, operation, ct, program))
			{
				program = "36-002";
			}
			await ErpProgramAuthorization.Demand(c, tx, system.Database, context.UserId, context.Company, program, operation, settings.CommandTimeoutSeconds, ct);
		});
	/// <summary>
	/// Compares the scope the client received when the screen loaded with the scope of the current
	/// context; a different user or company stops the request with 409 before any write.
	/// </summary>
	private static void Scope(string scope, BankContext c)
	{
		if (scope != AccountingAuditService.Scope(c))
		{
			throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
		}
	}
	/// <summary>
	/// Returns the agent row's Revision as text; a missing row and a null Revision give the same
	/// value, which SaveAgent compares with the client's version.
	/// </summary>
	private static string AgentVersion(Dictionary<string, object?>? row)
		=> Convert.ToString(row?.GetValueOrDefault("Revision")) ?? "";
	internal async Task<object> List(string kind, CancellationToken ct)
	{
		EmailEngineStore.Table(kind);
		// Demo mode returns an empty list with create, update and delete all false, without
		// calling Access or opening a connection.
		if (authorization.Demo)
		{
			return new { status = "demo", demo = true, rows = Array.Empty<object>(), queries = Array.Empty<object>(), permissions = new { canCreate = false, canUpdate = false, canDelete = false }, message = "Gerçek mail görevleri için ERP bağlantısı ve şirket seçimi gerekir." };
		}
		var (c, _) = await Access(kind, "Oku", ct);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		var store = new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds);
		string scope = AccountingAuditService.Scope(c);
		var rows = await store.List(kind, ct);
		// All queries are returned next to the rows of kind, in the same response.
		var queries = await store.List("queries", ct);
		bool create = await Can(kind, "Ekle", ct);
		bool update = await Can(kind, "Duzenle", ct);
		bool read = await Can(kind, "Oku", ct);
		// Delete is reported false for queries whatever the user's rights.
		bool delete = kind is not "queries" && await Can(kind, "Cikar", ct);
		return new { scope, rows, queries, permissions = new { canCreate = create, canUpdate = update, canRead = read, canDelete = delete } };
	}
	internal async Task<object> Detail(string kind, int id, CancellationToken ct)
	{
		var (c, _) = await Access(kind, "Oku", ct);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		var (record, queries, definitions, version) = await new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds).Read(kind, id, null, ct);
		// Copies the record so the replacement below leaves the dictionary returned by the store
		// untouched.
		var detail = new Dictionary<string, object?>(record);
		// The body is stored as bytes; it is decoded as UTF-8 and trailing NUL characters are
		// trimmed, so bytes for "<p>Hi</p>\0\0" become "<p>Hi</p>".
		if (detail.GetValueOrDefault("MailYazisiHtml") is byte[] body)
		{
			detail["MailYazisiHtml"] = Encoding.UTF8.GetString(body).TrimEnd('\0');
		}
		return new { scope = AccountingAuditService.Scope(c), row = detail, queries, definitions, version };
	}
	internal async Task<object> Change(string kind, EmailChange input, bool delete, CancellationToken ct)
	{
		// Delete needs "Cikar"; a new record (Id 0) or a copy needs "Ekle"; anything else
		// "Duzenle". For example Id 12 with Copy true needs "Ekle". The right is checked by Access
		// here and again by the WriteStore callback inside the write's transaction.
		string operation = delete ? "Cikar" : input.Id == 0 || input.Copy ? "Ekle" : "Duzenle";
		var (c, _) = await Access(kind, operation, ct);
		// Runs after Access because the check needs the context Access returns.
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		int id = await WriteStore(sql, c, kind, operation).Change(kind, input, delete, ct);
		return new { id, ok = true };
	}
	internal async Task<object> Agent(CancellationToken ct)
	{
		if (authorization.Demo)
		{
			return new { status = "demo", demo = true, enabled = false, version = "", message = "ERP bağlantısı gerekli." };
		}
		// Kind "service" maps to program "98-016"; as a read it adds no per-operation check.
		var (c, _) = await Access("service", "Oku", ct);
		using var sql = menu.SistemBaglantisiOlustur();
		await sql.OpenAsync(ct);
		var rows = await SqlRowReader.Read(sql, null, "SELECT Enabled,UserId,UpdatedAt,LastPollAt,Detail,Revision FROM dbo.WebMailReportAgent WHERE CompanyId=@company", settings.CommandTimeoutSeconds, ct, ("@company", c.CompanyId));
		// No row means the service was never saved for this company; more than one row for the
		// company makes SingleOrDefault throw.
		var row = rows.SingleOrDefault();
		// The version is taken before the time conversion below, so it is exactly the stored
		// Revision text.
		string version = AgentVersion(row);
		if (row is not null)
		{
			foreach (string name in new[] { "UpdatedAt", "LastPollAt" })
			{
				// Timestamps are stored in UTC; DateTime values are tagged as UTC and converted to
				// Istanbul time, while null values are left as they are.
				if (row[name] is DateTime value)
				{
					row[name] = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(value, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
				}
			}
		}
		// Start of today in Istanbul, converted to UTC; with Istanbul at UTC+3, local 00:00
		// becomes 21:00 UTC of the previous day. The run history below lists runs from that moment
		// on.
		var runDayUtc = TimeZoneInfo.ConvertTimeToUtc(MailScheduleRules.IstanbulNow().Date, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
		// CreatedAt is converted to Istanbul time in SQL, and runs come newest first.
		var history = await SqlRowReader.Read(sql, null, "SELECT Id,Kind,TaskId,OperationNo,Recipient,UserId,CONVERT(datetime2(0),CreatedAt AT TIME ZONE 'UTC' AT TIME ZONE 'Turkey Standard Time') CreatedAt,Status,Detail,Source FROM dbo.WebMailReportRun WHERE CompanyId=@company AND CreatedAt>=@from ORDER BY Id DESC", settings.CommandTimeoutSeconds, ct, ("@company", c.CompanyId), ("@from", runDayUtc));
		// canManage is the "Oku" right on "98-016", the same right SaveAgent demands inside its
		// transaction.
		return new
		{
			scope = AccountingAuditService.Scope(c),
			enabled = row?.GetValueOrDefault("Enabled") is true,
			version,
			row,
			runs = history,
			canManage = await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "98-016"),
			message = "Servis yalnız bu ekrandan açıkça başlatılır; eski kullanıcı başlangıç ayarı Web App’de otomatik başlatmaz. Sunucu çalıştığı sürece tarayıcı kapalıyken de gönderir. ERP SMTP tanımları kullanılır. Zaman dilimi: İstanbul. Başlatma tüm şirket rapor zamanlamalarını ve olay görevlerini işletir. Fatura/sipariş gönderimleri mevcut ERP ayarlarına göre çalışır. Siparişlerin yönetime gönderiminde faturalar için tanımlı adres kullanılır."
		};
	}
	/// <summary>
	/// Inserts or updates this company's agent row in one serializable transaction on the system
	/// connection, with optimistic concurrency on Revision.
	/// </summary>
	internal async Task<object> SaveAgent(EmailAgentChange input, CancellationToken ct)
	{
		var (c, _) = await Access("service", "Oku", ct);
		Scope(input.Scope, c);
		using var system = menu.SistemBaglantisiOlustur();
		await system.OpenAsync(ct);
		// Serializable isolation plus the UPDLOCK, HOLDLOCK read below keeps a concurrent save
		// from inserting or changing the same company row between the version check and the write.
		using var tx = await system.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct) as Microsoft.Data.SqlClient.SqlTransaction;
		// The right is demanded again inside the transaction, against program "98-016".
		await ErpProgramAuthorization.Demand(system, tx, system.Database, c.UserId, c.Company, "98-016", "Oku", settings.CommandTimeoutSeconds, ct);
		var rows = await SqlRowReader.Read(system, tx, "SELECT Revision FROM dbo.WebMailReportAgent WITH(UPDLOCK,HOLDLOCK) WHERE CompanyId=@company", settings.CommandTimeoutSeconds, ct, ("@company", c.CompanyId));
		var existing = rows.SingleOrDefault();
		// The client must send the Revision it last loaded; a stale value after another save fails
		// with 409.
		if (AgentVersion(existing) != input.Version)
		{
			throw new CardRuleException("Servis ayarı değişti. Yenileyin.", 409);
		}
		// A missing row is inserted, an existing one updated; both set a new Revision GUID and a
		// UTC timestamp, so any version a client loaded earlier no longer matches.
		using var command = new Microsoft.Data.SqlClient.SqlCommand(existing is null
			? "INSERT dbo.WebMailReportAgent(CompanyId,Enabled,UserId,MembershipAccountId,MembershipPrograms,Revision,UpdatedAt,Detail) VALUES(@company,@enabled,@user,@member,@programs,NEWID(),SYSUTCDATETIME(),N'Web App · Servis ayarı kaydedildi.')"
			: "UPDATE dbo.WebMailReportAgent SET Enabled=@enabled,UserId=@user,MembershipAccountId=@member,MembershipPrograms=@programs,Revision=NEWID(),UpdatedAt=SYSUTCDATETIME(),Detail=N'Web App · Servis ayarı kaydedildi.' WHERE CompanyId=@company", system, tx)
		{
			CommandTimeout = settings.CommandTimeoutSeconds
		};
		command.Parameters.AddWithValue("@company", c.CompanyId);
		command.Parameters.AddWithValue("@user", c.UserId);
		command.Parameters.AddWithValue("@enabled", input.Enabled);
		// Membership account and program list are stored only when membership is enabled and the
		// service is being enabled; otherwise both columns are written as NULL.
		int? member = null;
		string? programs = null;
		if (menu.UyelikEtkin && input.Enabled)
		{
			// Both claims must parse as integers; a missing HttpContext or claim, or a non-numeric
			// value, denies access and the transaction is disposed without commit.
			if (!int.TryParse(accessor.HttpContext?.User.FindFirst("membershipAccount")?.Value, out int account) || !int.TryParse(accessor.HttpContext?.User.FindFirst("webLicensePackage")?.Value, out int package))
			{
				throw new ErpAccessDeniedException();
			}
			member = account;
			// The program list of the package is stored as JSON text.
			programs = JsonSerializer.Serialize(services.GetRequiredService<MembershipPackagePrograms>().Programs(package));
		}
		command.Parameters.AddWithValue("@member", (object?)member ?? DBNull.Value);
		command.Parameters.AddWithValue("@programs", (object?)programs ?? DBNull.Value);
		await command.ExecuteNonQueryAsync(ct);
		// The log text depends on Enabled, and whether this save inserted the row is passed along
		// with it.
		await ErpBusinessLog.Write(system, tx, settings.CommandTimeoutSeconds, c.Company, c.UserId, c.UserName, 98, 16, c.CompanyId, input.Enabled ? "Mail rapor servisi başlatıldı" : "Mail rapor servisi durduruldu", existing is null, ct);
		// Nothing is kept unless this commit runs; an exception anywhere above leaves the row as
		// it was.
		await tx.CommitAsync(ct);
		return new { ok = true };
	}
	internal async Task<object> History(string kind, int id, CancellationToken ct)
	{
		var (c, _) = await Access(kind, "Oku", ct);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		// The result is not used; the call only runs Read on the record before any history is
		// returned.
		await new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds).Read(kind, id, null, ct);
		using var system = menu.SistemBaglantisiOlustur();
		await system.OpenAsync(ct);
		// Only events have index rows; for other kinds indices is empty.
		var indices = kind is "events"
			? await SqlRowReader.Read(sql, null, "SELECT * FROM dbo.EmailEngineEventIndexTakip WHERE EmailEngineEventId=@id ORDER BY Id DESC", settings.CommandTimeoutSeconds, ct, ("@id", id))
			: [];
		foreach (var index in indices)
		{
			// Each index row gets the version from CardRecordValues.Version, the value ChangeIndex
			// and IndexRun later compare with the client's copy.
			index["version"] = CardRecordValues.Version(index);
		}
		string scope = AccountingAuditService.Scope(c);
		// Run history comes from the system database, filtered by company, kind and task id, with
		// both timestamps shown in Istanbul time.
		var rows = await SqlRowReader.Read(system, null, "SELECT Id,CONVERT(datetime2(0),CreatedAt AT TIME ZONE 'UTC' AT TIME ZONE 'Turkey Standard Time') CreatedAt,CONVERT(datetime2(0),FinishedAt AT TIME ZONE 'UTC' AT TIME ZONE 'Turkey Standard Time') FinishedAt,Status,Detail,UserId,Source FROM dbo.WebMailReportRun WHERE CompanyId=@company AND Kind=@kind AND TaskId=@id ORDER BY Id DESC",
			settings.CommandTimeoutSeconds, ct, ("@company", c.CompanyId), ("@kind", kind), ("@id", id));
		return new { scope, rows, indices };
	}
	internal async Task<object> Run(string kind, EmailRunRequest input, bool preview, CancellationToken ct)
	{
		// Only tasks and events can be run; queries are rejected with ArgumentException.
		if (kind is not ("tasks" or "events"))
		{
			throw new ArgumentException("Görev modu geçersiz.");
		}
		// requireAmounts is true here, as on every path that renders or sends, and the returned
		// readOnly flag is handed to the dispatcher.
		var (c, readOnly) = await Access(kind, "Oku", ct, true);
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		// The lease name holds the company id, so runs, index changes and queue operations of one
		// company share the same lease, held until this method returns.
		await using var lease = await SqlSessionLease.Acquire(sql, "Web App:EmailEngine:" + c.CompanyId, ct);
		var store = new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds);
		var (task, queries, definitions, version) = await store.Read(kind, input.Id, null, ct);
		// The task must be unchanged since the client opened it; otherwise 409 and nothing is
		// sent.
		if (version != input.Version)
		{
			throw new CardRuleException("Görev değişti. Yeniden açın.", 409);
		}
		// Preview renders a PDF for tasks only; events need an index and go through IndexRun.
		if (preview)
		{
			if (kind is "events")
			{
				throw new CardRuleException("Olay önizlemesi için indeks seçimi gerekir.", 409);
			}
			var pdf = await dispatcher.Render(sql, store, task, queries, c, readOnly, "pdf", null, ct);
			return new { output = Convert.ToBase64String(pdf), format = "pdf" };
		}
		if (kind is "tasks")
		{
			// Each manual send gets its own key, "manual:" plus a GUID without dashes; the first
			// definition row's Id is passed when one exists, otherwise null.
			await dispatcher.SendTask(sql, store, task, queries, c, readOnly, "manual:" + Guid.NewGuid().ToString("N"), definitions.Count > 0 ? Convert.ToInt32(definitions[0]["Id"]) : null, ct);
		}
		else
		{
			// Events are handed to the dispatcher without the query list.
			await dispatcher.Events(sql, store, task, c, readOnly, ct);
		}
		return new { ok = true };
	}
	/// <summary>
	/// Wraps every handler: SqlException 207 (invalid column name) and 208 (invalid object name)
	/// become a 409 asking for a database update, and other exceptions propagate to
	/// AccountingAuditService.Result.
	/// </summary>
	private static Task<IResult> Result(Func<Task<object>> action)
		=> AccountingAuditService.Result(async () =>
		{
			try
			{
				return await action();
			}
			catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number is 207 or 208)
			{
				throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409);
			}
		});
	/// <summary>
	/// Literal segments such as "service" and "tasks/queued" take precedence over the {kind}
	/// parameter in ASP.NET Core routing, so GET /api/email-engine/service reaches Agent rather
	/// than List.
	/// </summary>
	internal static void Map(WebApplication app)
	{
		app.MapPost("/api/email-engine/queries/preview", (EmailRunRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.QueryOutput(input, false, ct)));
		app.MapPost("/api/email-engine/queries/template", (EmailRunRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.QueryOutput(input, true, ct)));
		app.MapPost("/api/email-engine/queries/designer", (EmailRunRequest input, EmailEngineService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.OpenDesigner(input, host, ct)));
		app.MapGet("/api/email-engine/service", (EmailEngineService s, CancellationToken ct) => Result(() => s.Agent(ct)));
		app.MapPost("/api/email-engine/service", (EmailAgentChange input, EmailEngineService s, CancellationToken ct) => Result(() => s.SaveAgent(input, ct)));
		// Retry and preview-index both call IndexRun and differ only in the preview flag.
		app.MapPost("/api/email-engine/events/retry", (EmailRunRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.IndexRun(input, false, ct)));
		app.MapPost("/api/email-engine/tasks/queued", (EmailScopeRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.RunQueued(input, ct)));
		app.MapPost("/api/email-engine/{kind}/clear-queue", (string kind, EmailRunRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.ClearQueue(kind, input, ct)));
		app.MapPost("/api/email-engine/events/indices", (EmailIndexChange input, EmailEngineService s, CancellationToken ct) => Result(() => s.ChangeIndex(input, ct)));
		app.MapPost("/api/email-engine/events/preview-index", (EmailRunRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.IndexRun(input, true, ct)));
		app.MapGet("/api/email-engine/{kind}", (string kind, EmailEngineService s, CancellationToken ct) => Result(() => s.List(kind, ct)));
		app.MapGet("/api/email-engine/{kind}/{id:int}", (string kind, int id, EmailEngineService s, CancellationToken ct) => Result(() => s.Detail(kind, id, ct)));
		app.MapGet("/api/email-engine/{kind}/{id:int}/history", (string kind, int id, EmailEngineService s, CancellationToken ct) => Result(() => s.History(kind, id, ct)));
		// page defaults to 1 when omitted; RecordInfo rejects values outside 1 to 100000.
		app.MapGet("/api/email-engine/{kind}/{id:int}/record-info", (string kind, int id, int? page, string? search, EmailEngineService s, CancellationToken ct) => Result(() => s.RecordInfo(kind, id, page ?? 1, search, ct)));
		app.MapPost("/api/email-engine/{kind}/save", (string kind, EmailChange input, EmailEngineService s, CancellationToken ct) => Result(() => s.Change(kind, input, false, ct)));
		app.MapPost("/api/email-engine/{kind}/delete", (string kind, EmailChange input, EmailEngineService s, CancellationToken ct) => Result(() => s.Change(kind, input, true, ct)));
		app.MapPost("/api/email-engine/{kind}/run", (string kind, EmailRunRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.Run(kind, input, false, ct)));
		app.MapPost("/api/email-engine/{kind}/preview", (string kind, EmailRunRequest input, EmailEngineService s, CancellationToken ct) => Result(() => s.Run(kind, input, true, ct)));
	}

	/// <summary>
	/// Hashes the context's access restrictions and the read-only flag into a SHA-256 hex string;
	/// lists are sorted first so the same sets in any order give the same stamp. OpenDesigner hands
	/// it to the session, and DesignerScope compares it with the "access" value in the session's
	/// snapshot.json, so a change in the user's access denies further designer use.
	/// </summary>
	private static string AccessStamp((BankContext Context, bool ReadOnly) a)
		=> Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
		{
			unrestricted = a.Context.Access.Unrestricted,
			accounts = a.Context.Access.Codes.Order(),
			departments = a.Context.Access.Departments.Order(),
			hidden = a.Context.Access.HiddenTypes.Order(),
			amounts = a.ReadOnly
		})));
	internal async Task<object> QueryOutput(EmailRunRequest input, bool template, CancellationToken ct)
	{
		var (c, readOnly) = await Access("queries", "Oku", ct, true);
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		var store = new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds);
		var (_, queries, _, version) = await store.Read("queries", input.Id, null, ct);
		if (version != input.Version)
		{
			throw new CardRuleException("Sorgu değişti. Yeniden açın.", 409);
		}
		// The query is rendered with EmailSorguId set to its own id as the only parameter.
		var parameters = new Dictionary<string, object?> { ["EmailSorguId"] = input.Id };
		var renderer = services.GetRequiredService<IReportRenderer>();
		if (!template)
		{
			// The PDF is rendered with "0" in the argument where Run passes null and IndexRun
			// passes the event index.
			var document = await dispatcher.Render(sql, store, parameters, queries, c, readOnly, "pdf", "0", ct);
			return new { output = Convert.ToBase64String(document), format = "pdf" };
		}
		// Template mode prepares data without rendering a PDF; allowBlank is true here and in
		// OpenDesigner.
		var prepared = await dispatcher.Prepare(sql, store, parameters, queries, c, readOnly, "0", ct, allowBlank: true);
		// Item3 picks the output: 0 builds a snapshot from Item2 returned as "snx"; any other
		// value returns a fixed empty A4 layout with top margin, detail and bottom margin bands,
		// returned as "repx".
		var content = prepared.Item3 is 0
			? await renderer.MailSnap([], prepared.Item2, "template", ct)
			: Encoding.UTF8.GetBytes("<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"WebReport\" DisplayName=\"Yeni Tasarım\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Version=\"24.1\">\r\n  <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"50\"/><Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"100\"/><Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"50\"/></Bands>\r\n</XtraReportsLayoutSerializer>");
		return new { output = Convert.ToBase64String(content), format = prepared.Item3 is 0 ? "snx" : "repx" };
	}
	internal async Task<object> OpenDesigner(EmailRunRequest input, WebReportDesignerHost host, CancellationToken ct)
	{
		// Opening the designer needs the "Duzenle" right on queries.
		var (c, readOnly) = await Access("queries", "Duzenle", ct, true);
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		var store = new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds);
		var query = await store.Read("queries", input.Id, null, ct);
		if (query.Version != input.Version)
		{
			throw new CardRuleException("Sorgu değişti. Yeniden açın.", 409);
		}
		// Only ReportTuru 1 opens in the browser designer; a null value is read as -1 and, like
		// every other value, gives 409.
		if (Convert.ToInt32(query.Row["ReportTuru"] ?? -1) is not 1)
		{
			throw new CardRuleException("Snap tasarımları özgün SNX dosyasıyla içeri/dışarı aktarılır; tarayıcıdaki Matbu düzenleyicisine dönüştürülmez.", 409);
		}
		var snapshot = await dispatcher.Prepare(sql, store, new Dictionary<string, object?> { ["EmailSorguId"] = input.Id }, query.Queries, c, readOnly, "0", ct, allowBlank: true);
		// The session keeps user, company, query version and the access stamp, which DesignerScope
		// and SaveDesigner check later.
		var session = await host.Create(c.UserId, c.CompanyId, c.Company, "layout", query.Version, snapshot.Item1,
			new Dictionary<string, object?> { ["freeReport"] = true, ["emailQuery"] = true, ["access"] = AccessStamp((c, readOnly)) }, ct, input.Id, snapshot.Item2, null, "email-query");
		return new { id = session.Id, url = "/api/report-designer/" + session.Id + "/Default.aspx" };
	}
	/// <summary>
	/// Re-validates a designer session for the current request: same report scope, user, company id
	/// and company, an unchanged access stamp, and a query that Read still returns. Any mismatch
	/// denies access.
	/// </summary>
	internal async Task<WebReportDesignSession> DesignerScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
	{
		var session = host.Session(id);
		var (c, readOnly) = await Access("queries", "Duzenle", ct, true);
		if (session.ReportScope != "email-query" || session.UserId != c.UserId || session.CompanyId != c.CompanyId || session.Company != c.Company)
		{
			throw new ErpAccessDeniedException();
		}
		// The stamp is read from snapshot.json in the session directory; a missing file or a
		// missing "access" property throws instead of denying.
		using var stored = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "snapshot.json"), ct));
		if (stored.RootElement.GetProperty("access").GetString() != AccessStamp((c, readOnly)))
		{
			throw new ErpAccessDeniedException();
		}
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		await new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds).Read("queries", session.LayoutId, null, ct);
		return session;
	}
	internal Task<object> SaveDesigner(Guid id, WebReportDesignerHost host, CancellationToken ct)
		=> host.WithLayoutSaveLock(id, async () =>
		{
			var session = await DesignerScope(id, host, ct);
			string layoutPath = Path.Combine(session.Directory, "draft.repx");
			// Saving requires draft.repx in the session directory; without it the request stops
			// with 409.
			if (!File.Exists(layoutPath)) throw new CardRuleException("Önce tasarım değişikliğini uygulayın.", 409);
			// The layout is validated before any database work, and the validated value is what
			// gets stored.
			var layout = ReportLayoutService.ValidateLayout(await File.ReadAllBytesAsync(layoutPath, ct));
			var (c, _) = await Access("queries", "Duzenle", ct, true);
			using var sql = menu.SirketBaglantisiOlustur();
			await sql.OpenAsync(ct);
			var store = WriteStore(sql, c, "queries", "Duzenle");
			// Writes only ReporDesingLayout, with the session's stored version as the expected
			// version and the current scope.
			await store.Change("queries", new EmailChange(AccountingAuditService.Scope(c), session.LayoutId, session.Version,
				new() { ["ReporDesingLayout"] = JsonSerializer.SerializeToElement(layout) }, null, null, false), false, ct);
			// The query is read back so both the session and the response carry the new version.
			var read = await store.Read("queries", session.LayoutId, null, ct);
			host.UpdateVersion(id, read.Version);
			return (object)new { ok = true, version = read.Version };
		}, ct);
	internal async Task<object> ChangeIndex(EmailIndexChange input, CancellationToken ct)
	{
		// Allowed actions are delete, sent, pending, all-sent, all-pending and save; any other
		// fails before any access check.
		if (input.Action is not ("delete" or "sent" or "pending" or "all-sent" or "all-pending" or "save"))
		{
			throw new ArgumentException("İndeks komutu geçersiz.");
		}
		// delete needs "Cikar", every other action "Duzenle".
		string operation = input.Action is "delete" ? "Cikar" : "Duzenle";
		var (c, _) = await Access("events", operation, ct);
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		await using var lease = await SqlSessionLease.Acquire(sql, "Web App:EmailEngine:" + c.CompanyId, ct);
		using var tx = await sql.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct) as Microsoft.Data.SqlClient.SqlTransaction;
		using var system = menu.SistemBaglantisiOlustur();
		await system.OpenAsync(ct);
		// The right is demanded inside the transaction against "36-002" directly, not through
		// EmailEngineStore.Program("events").
		await ErpProgramAuthorization.Demand(sql, tx, system.Database, c.UserId, c.Company, "36-002", operation, settings.CommandTimeoutSeconds, ct);
		var task = await new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds).Read("events", input.TaskId, tx, ct);
		if (task.Version != input.TaskVersion)
		{
			throw new CardRuleException("Görev değişti. Yeniden açın.", 409);
		}
		// all-sent and all-pending act on every index row of the task; the other actions on the
		// single row input.Id.
		bool all = input.Action.StartsWith("all-", StringComparison.Ordinal);
		// UPDLOCK, HOLDLOCK inside the serializable transaction keeps the selected rows locked
		// until commit.
		var rows = await SqlRowReader.Read(sql, tx, "SELECT * FROM dbo.EmailEngineEventIndexTakip WITH(UPDLOCK,HOLDLOCK) WHERE EmailEngineEventId=@task" + (all ? "" : " AND Id=@id"),
			settings.CommandTimeoutSeconds, ct, ("@task", input.TaskId), ("@id", input.Id));
		// A single-row action needs exactly one matching row whose version equals input.Version;
		// all- actions skip this check, and an empty set changes nothing.
		if (!all && (rows.Count != 1 || CardRecordValues.Version(rows[0]) != input.Version))
		{
			throw new CardRuleException("Olay indeksi değişti. Geçmişi yenileyin.", 409);
		}
		foreach (var row in rows)
		{
			int rowId = Convert.ToInt32(row["Id"]);
			var values = new Dictionary<string, object?>();
			if (input.Action is "save")
			{
				// save may only set EmailKonusu; null or empty Values, or any other key, throws
				// and the transaction rolls back.
				string[] allowed = ["EmailKonusu"];
				if (input.Values is null || input.Values.Count is 0 || input.Values.Keys.Any(k => !allowed.Contains(k)))
				{
					throw new ArgumentException("İndeks alanı geçersiz.");
				}
				foreach (var item in input.Values)
				{
					values[item.Key] = item.Value;
				}
			}
			else
			{
				if (input.Action is not "delete")
				{
					// Gonderildi is true for sent and all-sent and false for pending and
					// all-pending.
					values["Gonderildi"] = input.Action.EndsWith("sent", StringComparison.Ordinal);
				}
				// Resetting to pending or deleting also marks that index's earlier runs in the
				// system database; for example Occurrence "event:7:abc" on run Id 40 becomes
				// "event:7:abc:reset:40", and runs already marked are skipped by the NOT LIKE
				// filter.
				if (input.Action is "pending" or "all-pending" or "delete")
				{
					// The system database is named with a three-part name on the company
					// connection so the update joins this transaction; any "]" in the name is
					// doubled to keep the bracketed name intact.
					using var archive = new Microsoft.Data.SqlClient.SqlCommand("UPDATE [" + system.Database.Replace("]", "]]") + "].dbo.WebMailReportRun SET Occurrence=Occurrence+N':reset:'+CONVERT(nvarchar(20),Id) WHERE CompanyId=@company AND Kind='events' AND TaskId=@task AND Occurrence LIKE @prefix AND Occurrence NOT LIKE N'%:reset:%'", sql, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
					archive.Parameters.AddWithValue("@company", c.CompanyId);
					archive.Parameters.AddWithValue("@task", input.TaskId);
					archive.Parameters.AddWithValue("@prefix", "event:" + rowId + ":%");
					await archive.ExecuteNonQueryAsync(ct);
				}
				// Delete removes the row and skips the schema check and write below.
				if (input.Action is "delete")
				{
					using var delete = new Microsoft.Data.SqlClient.SqlCommand("DELETE dbo.EmailEngineEventIndexTakip WHERE Id=@id AND EmailEngineEventId=@task", sql, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
					delete.Parameters.AddWithValue("@id", rowId);
					delete.Parameters.AddWithValue("@task", input.TaskId);
					await delete.ExecuteNonQueryAsync(ct);
					continue;
				}
			}
			// Values are validated against the table schema before SqlRecordWriter writes them to
			// row rowId.
			SqlRecordSchema.Validate(await SqlRecordSchema.Read(sql, tx, "EmailEngineEventIndexTakip", settings.CommandTimeoutSeconds, ct), values, false);
			await SqlRecordWriter.Write(sql, tx, "EmailEngineEventIndexTakip", "Id", rowId, values, settings.CommandTimeoutSeconds, ct);
		}
		// One log entry covers the whole action, with the task name and the number of index rows
		// selected.
		await ErpBusinessLog.Write(sql, tx, settings.CommandTimeoutSeconds, c.Company, c.UserId, c.UserName, 36, 2, input.TaskId, "Event mail rapor görevi indeks işlemi · " + input.Action, false, ct, details: ErpBusinessLog.Fields(("Görev", task.Row["GorevAdi"]), ("İndeks Sayısı", rows.Count)));
		await tx.CommitAsync(ct);
		// affected counts the selected rows, deleted ones included.
		return new { ok = true, affected = rows.Count };
	}
	internal async Task<object> IndexRun(EmailRunRequest input, bool preview, CancellationToken ct)
	{
		var (c, readOnly) = await Access("events", "Oku", ct, true);
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		await using var lease = await SqlSessionLease.Acquire(sql, "Web App:EmailEngine:" + c.CompanyId, ct);
		var store = new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds);
		var (task, queries, _, version) = await store.Read("events", input.Id, null, ct);
		if (version != input.Version)
		{
			throw new CardRuleException("Görev değişti. Yeniden açın.", 409);
		}
		// The index row must belong to this task; a missing or foreign index is reported as access
		// denied.
		var row = (await SqlRowReader.Read(sql, null, "SELECT * FROM dbo.EmailEngineEventIndexTakip WHERE Id=@index AND EmailEngineEventId=@id", settings.CommandTimeoutSeconds, ct,
			("@index", input.IndexId), ("@id", input.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
		if (CardRecordValues.Version(row) != input.IndexVersion)
		{
			throw new CardRuleException("Olay indeksi değişti. Geçmişi yenileyin.", 409);
		}
		if (preview)
		{
			// The preview is rendered with this row's EventIndex as the index value.
			var pdf = await dispatcher.Render(sql, store, task, queries, c, readOnly, "pdf", Convert.ToString(row["EventIndex"]), ct);
			return new { output = Convert.ToBase64String(pdf), format = "pdf" };
		}
		// Only Turu 0 is sent as mail; any other value, or null read as -1, gives 409.
		if (Convert.ToInt32(task["Turu"] ?? -1) is not 0)
		{
			throw new CardRuleException("SMS görevi e-posta olarak gönderilemez.", 409);
		}
		// The index row goes to SendTask, and no definition id is passed.
		await dispatcher.SendTask(sql, store, task, queries, c, readOnly, "manual-event:" + Guid.NewGuid().ToString("N"), null, ct, row);
		return new { ok = true };
	}
	/// <summary>
	/// Sends each task whose AcikKuyrukta is true, one after another under the company lease. A
	/// failed send only increments failed and the loop goes on, while cancellation requested
	/// through ct is rethrown and ends the batch. For example, three queued tasks with the second
	/// failing return sent 2, failed 1.
	/// </summary>
	internal async Task<object> RunQueued(EmailScopeRequest input, CancellationToken ct)
	{
		var (c, readOnly) = await Access("tasks", "Oku", ct, true);
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		await using var lease = await SqlSessionLease.Acquire(sql, "Web App:EmailEngine:" + c.CompanyId, ct);
		var store = new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds);
		int sent = 0, failed = 0;
		foreach (var row in (await store.List("tasks", ct)).Where(r => r["AcikKuyrukta"] is true))
		{
			// Read sits outside the try, so an error reading a task ends the request instead of
			// counting as failed; no version check applies here.
			var (task, queries, definitions, _) = await store.Read("tasks", Convert.ToInt32(row["Id"]), null, ct);
			try
			{
				await dispatcher.SendTask(sql, store, task, queries, c, readOnly, "manual-queue:" + Guid.NewGuid().ToString("N"), definitions.Count > 0 ? Convert.ToInt32(definitions[0]["Id"]) : null, ct);
				sent++;
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				throw;
			}
			catch
			{
				failed++;
			}
		}
		return new { sent, failed };
	}
	internal async Task<object> ClearQueue(string kind, EmailRunRequest input, CancellationToken ct)
	{
		if (kind is not ("tasks" or "events"))
		{
			throw new ArgumentException("Görev modu geçersiz.");
		}
		var (c, _) = await Access(kind, "Duzenle", ct);
		Scope(input.Scope, c);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		await using var lease = await SqlSessionLease.Acquire(sql, "Web App:EmailEngine:" + c.CompanyId, ct);
		using var tx = await sql.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct) as Microsoft.Data.SqlClient.SqlTransaction;
		using var system = menu.SistemBaglantisiOlustur();
		await system.OpenAsync(ct);
		// The right for the kind's program is demanded inside the transaction.
		await ErpProgramAuthorization.Demand(sql, tx, system.Database, c.UserId, c.Company, EmailEngineStore.Program(kind), "Duzenle", settings.CommandTimeoutSeconds, ct);
		var task = await new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds).Read(kind, input.Id, tx, ct);
		if (task.Version != input.Version)
		{
			throw new CardRuleException("Görev değişti. Yeniden açın.", 409);
		}
		// The table comes from EmailEngineStore.Table(kind), with kind limited to tasks or events
		// above; only AcikKuyrukta is cleared, and only on this company's row.
		using var q = new Microsoft.Data.SqlClient.SqlCommand("UPDATE dbo." + EmailEngineStore.Table(kind) + " SET AcikKuyrukta=0 WHERE Id=@id AND SirketKodu=@company", sql, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
		q.Parameters.AddWithValue("@id", input.Id);
		q.Parameters.AddWithValue("@company", c.Company);
		await q.ExecuteNonQueryAsync(ct);
		// The log program number is 2 for events and 1 for tasks, the same numbers RecordInfo
		// filters by.
		await ErpBusinessLog.Write(sql, tx, settings.CommandTimeoutSeconds, c.Company, c.UserId, c.UserName, 36,
			kind is "events" ? 2 : 1, input.Id, EmailEngineStore.Label(kind) + " kuyruktan çıkarıldı", false, ct, details: ErpBusinessLog.Fields(("Görev", task.Row["GorevAdi"])));
		await tx.CommitAsync(ct);
		return new { ok = true };
	}
	internal async Task<object> RecordInfo(string kind, int id, int page, string? search, CancellationToken ct)
	{
		// page must be within 1 to 100000 and search at most 100 characters; a null search means
		// no filter.
		if (page is < 1 or > 100000 || search?.Length > 100)
		{
			throw new ArgumentException("Kayıt bilgisi filtresi geçersiz.");
		}
		var (c, _) = await Access(kind, "Oku", ct);
		using var sql = menu.SirketBaglantisiOlustur();
		await sql.OpenAsync(ct);
		// Read runs on the record before any log query.
		var record = (await new EmailEngineStore(sql, c, settings.CommandTimeoutSeconds).Read(kind, id, null, ct)).Row;
		// Offset is (page - 1) * 50, so page 3 skips 100 entries; the label matches headers that
		// start with "Web App · " and the kind's label.
		var args = new (string, object?)[] { ("@company", c.Company), ("@id", id), ("@program", kind is "events" ? 2 : 1), ("@label", "Web App · " + EmailEngineStore.Label(kind) + "%"), ("@search", search ?? ""), ("@offset", (page - 1) * 50) };
		// An empty search matches every entry; otherwise the text is searched in header, details
		// and user name joined by spaces. The count and page queries share the same filter and
		// arguments, so total agrees with the pages.
		var count = await SqlRowReader.Read(sql, null, "SELECT COUNT(*) total FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=36 AND ProgramNo=@program AND KayitId=@id AND Header LIKE @label AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)", settings.CommandTimeoutSeconds, ct, args);
		int total = Convert.ToInt32(count.Single()["total"]);
		var rows = await SqlRowReader.Read(sql, null, "SELECT Id id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user] FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=36 AND ProgramNo=@program AND KayitId=@id AND Header LIKE @label AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0) ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY", settings.CommandTimeoutSeconds, ct, args);
		// Queries carry creator and editor fields; other kinds only creator fields, so changed and
		// changedAt are null for them.
		return new
		{
			scope = AccountingAuditService.Scope(c),
			created = record.GetValueOrDefault(kind is "queries" ? "Ekleyen" : "Tanimlayan"),
			createdAt = record.GetValueOrDefault(kind is "queries" ? "EklemeTarihi" : "TanimlamaZamani"),
			changed = kind is "queries" ? record.GetValueOrDefault("Duzenleyen") : null,
			changedAt = kind is "queries" ? record.GetValueOrDefault("DuzenlemeTarihi") : null,
			entries = rows,
			total,
			demo = false
		};
	}
}
