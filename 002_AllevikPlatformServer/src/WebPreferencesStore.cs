/*
 * Keeps each user's web preferences for the active company as one JSON document in
 * dbo.WebPreferences, with a revision number used for optimistic concurrency, and exposes them as
 * minimal API endpoints. Read loads and caches a snapshot. Each targeted save re-reads it, changes
 * one field with a with-expression and passes the result to SaveCore. SaveCore re-checks the
 * revision under serializable locks, merges AdditionalSettings, writes the row plus an audit entry
 * and refreshes the cache. Most targeted saves retry a 409 revision conflict, and Result turns
 * exceptions into HTTP responses.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

/// <summary>
/// The cached snapshot in loaded lives as long as this instance and carries the scope of the menu's
/// active user and company at the time it was read.
/// </summary>
sealed class WebPreferencesStore(FormMenu menu, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
/// <summary>
/// Web defaults give camelCase names. Disallow makes Deserialize throw JsonException when stored
/// JSON has a property ErpPreferences lacks, and Result reports that as 409.
/// </summary>
static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
/// <summary>
/// Set by Read and SaveCore. The retry loops clear it first so that Read fetches the current
/// revision from the database.
/// </summary>
PreferencesSnapshot? loaded;
/// <summary>
/// GetValue&lt;bool&gt; yields false when the key is absent, so demo mode applies only without
/// database settings or with the flag explicitly true.
/// </summary>
bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
internal async Task<PreferencesSnapshot> Read(CancellationToken ct)
{
// Returns the cached snapshot even if another tab has since saved, so its revision can be stale.
if (loaded is not null) return loaded;
// The demo snapshot is marked unavailable, has no scope and revision 0, and is cached like any
// other.
if (Demo)
return loaded = new(false, null, 0,
new(true, false, true, true, true, true, true, true, true, 5, null, false, false, null),
"Örnek ortam: ayarlar kaydedilemez.");
// Loads the menu so that AktifKullanici and AktifSirket are set before Command and Scope read
// them.
await menu.YukleAsync(ct);
using var c = menu.SistemBaglantisiOlustur();
await c.OpenAsync(ct);
try
{
using var q = Command(c);
q.CommandText = "SELECT PreferencesJson,Revision FROM dbo.WebPreferences WHERE KullaniciId=@user AND SirketId=@company";
using var r = await q.ExecuteReaderAsync(ct);
// With no row, defaults come back with revision 0, which matches SaveCore treating a missing row
// as revision 0, so the first save inserts. A stored JSON literal null throws ArgumentException.
return loaded = await r.ReadAsync(ct)
? new(true, Scope, r.GetInt64(1), JsonSerializer.Deserialize<ErpPreferences>(r.GetString(0), Json) ?? throw new ArgumentException("Ayar kaydı geçersiz."), null)
: new(true, Scope, 0, new(true, false, true, true, true, true, true, true, true, 5, null, false, false, null), null);
}
catch (SqlException ex) when (ex.Number == 208)
{
return loaded = new(false, Scope, 0, new(true, false, true, true, true, true, true, true, true, 5, null, false, false, null),
"SystemDb için 008-WebPreferences.sql kurulumu gerekli.");
}
}
/// <summary>
/// For example, user 7 in company 3 gives "7:3". Clients send it back so that a write from a tab
/// opened under another session is refused.
/// </summary>
string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
internal async Task<PreferencesSnapshot> Save(PreferencesSave input, CancellationToken ct)
{
// Revision 0 is valid; it is what a user with no stored row holds.
if (input.Values is null || input.Revision < 0) throw new ArgumentException("Ayarlar geçersiz.");
if (input.Values.ScreenLockMinutes < 1)
throw new ArgumentException("Ekran kilitleme süresi pozitif tam dakika olmalıdır.");
// Only document types 5 and 10 are accepted.
if (input.Values.ProfessionalReceiptType is not (5 or 10))
throw new ArgumentException("Serbest meslek makbuzu belge türü geçersiz.");
var menu = input.Values.BandMenu;
if (menu is not null)
{
// A null band menu is allowed; otherwise at most 10 entries.
if (menu.Count > 10) throw new ArgumentException("Bant menü en fazla 10 öğe içerebilir.");
HashSet<string> seen = new(StringComparer.Ordinal);
foreach (var item in menu)
{
if (item is null || item.Kind is not ("module" or "folder" or "item") || string.IsNullOrWhiteSpace(item.Name) ||
item.Name.Length > 250 || item.Code is null || item.Code.Length > 100 || item.ModuleId is null || item.ModuleId.Length > 100)
throw new ArgumentException("Bant menü öğesi geçersiz.");
// Items are identified by code, and modules and folders by module id plus name. For example, item
// A1 gives "item:A1" and folder X in module m gives "folder:m:X". Comparison is ordinal, so case
// variants count as different entries.
var key = item.Kind + ":" + (item.Kind == "item" ? item.Code : item.ModuleId + ":" + item.Name);
if (!seen.Add(key)) throw new ArgumentException("Bant menüde aynı öğe tekrarlanamaz.");
}
}
// There is no retry here, so a stale client revision reaches the caller as 409.
return await SaveCore(input, ct);
}
internal async Task<PreferencesSnapshot> SaveInflationPeriod(string year, string month, CancellationToken ct)
{
if (year is null || month is null || year.Length > 20 || month.Length > 20)
throw new ArgumentException("Yıl/ay tercihi geçersiz.");
// Uses the cached snapshot without clearing it, so a stale revision surfaces as an unretried 409
// from SaveCore.
var current = await Read(ct);
if (!current.Available)
throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
return await SaveCore(new(current.Values with { InflationYear = year, InflationMonth = month }, current.Revision, current.Scope), ct);
}
internal async Task<PreferencesSnapshot> SaveReportFilter(string key, JsonElement values, CancellationToken ct, string? expectedScope = null)
{
// Keys must be at most 100 characters and match one of the listed names or prefixes. Values must
// be a JSON object whose raw text is at most 50000 characters.
if (key.Length > 100 || !(key.StartsWith("nostalgic-report:", StringComparison.Ordinal) ||
key == "incoming-invoices:period" || key == "purchase-console:warehouses" || key.StartsWith("order-batch:", StringComparison.Ordinal) || key.StartsWith("grid-layout:", StringComparison.Ordinal)) ||
values.ValueKind != JsonValueKind.Object || values.GetRawText().Length > 50000)
throw new ArgumentException("Rapor filtre hafızası geçersiz.");
// Attempts run 0, 1 and 2, so there are at most three tries; the third 409 escapes because the
// catch filter requires attempt < 2.
for (int attempt = 0; ; attempt++)
{
loaded = null;
var current = await Read(ct);
if (!current.Available)
throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
// The scope check is optional; the HTTP endpoints pass the client's scope, while internal callers
// may omit it.
if (expectedScope is not null && expectedScope != current.Scope)
throw new ErpAccessDeniedException();
// Copies into a new dictionary so that the cached snapshot's map is not altered before the save
// succeeds. Clone keeps the element valid after the request's JsonDocument is disposed.
var memory = current.Values.ReportFilterMemory?.ToDictionary(p => p.Key, p => p.Value) ?? [];
memory[key] = values.Clone();
try
{
return await SaveCore(new(current.Values with { ReportFilterMemory = memory }, current.Revision, current.Scope), ct);
}
catch (CardRuleException ex) when (ex.Status == 409 && attempt < 2)
{
}
}
}
internal async Task<PreferencesSnapshot> SaveAccountingVoucherType(AccountingVoucherTypePreference input, CancellationToken ct)
{
// Accepts only types listed as keys in AccountingVoucherRules.Types.
if (!AccountingVoucherRules.Types.ContainsKey(input.Type))
throw new ArgumentException("Muhasebe fişi türü geçersiz.");
for (int attempt = 0; ; attempt++)
{
loaded = null;
var current = await Read(ct);
if (!current.Available)
throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
// Compares the client-supplied scope, which SaveCore checks again against the live session.
if (input.Scope != current.Scope)
throw new ErpAccessDeniedException();
try
{
return await SaveCore(new(current.Values with { AccountingVoucherType = input.Type }, current.Revision, input.Scope), ct);
}
catch (CardRuleException ex) when (ex.Status == 409 && attempt < 2)
{
}
}
}
internal async Task<PreferencesSnapshot> SaveAccountingCodeOrder(AccountingCodeOrderPreference input, CancellationToken ct)
{
for (int attempt = 0; ; attempt++)
{
loaded = null;
var current = await Read(ct);
if (!current.Available)
throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
if (input.Scope != current.Scope)
throw new ErpAccessDeniedException();
try
{
return await SaveCore(new(current.Values with { AccountingCodesSortByCode = input.SortByCode }, current.Revision, input.Scope), ct);
}
catch (CardRuleException ex) when (ex.Status == 409 && attempt < 2)
{
}
}
}
internal async Task SaveKolayBiCreateCustomers(bool value, CancellationToken ct)
{
for (int attempt = 0; ; attempt++)
{
loaded = null;
var current = await Read(ct);
// Unlike the other savers, this returns silently when the store is unavailable or in demo mode, so
// the caller's flow is not interrupted.
if (!current.Available)
return;
try
{
await SaveCore(new(current.Values with { KolayBiCreateCustomers = value }, current.Revision, current.Scope), ct);
return;
}
catch (CardRuleException ex) when (ex.Status == 409 && attempt < 2)
{
}
}
}
internal async Task SaveKoskaCategory(string category, CancellationToken ct)
{
// Length is limited but the content is not otherwise checked.
if (category.Length > 100)
throw new ArgumentException("Kategori kodu geçersiz.");
for (int attempt = 0; ; attempt++)
{
loaded = null;
var current = await Read(ct);
if (!current.Available)
throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
try
{
await SaveCore(new(current.Values with { KoskaCategory = category }, current.Revision, current.Scope), ct);
return;
}
catch (CardRuleException ex) when (ex.Status == 409 && attempt < 2)
{
}
}
}
/// <summary>
/// Every write path ends here. The scope check and the revision check are repeated inside the
/// transaction because the caller's snapshot may be stale.
/// </summary>
async Task<PreferencesSnapshot> SaveCore(PreferencesSave input, CancellationToken ct)
{
// Demo mode rejects with ArgumentException, which Result turns into 400.
if (Demo)
throw new ArgumentException("Örnek ortamda ayarlar kaydedilemez.");
await menu.YukleAsync(ct);
if (input.Scope != Scope)
throw new ErpAccessDeniedException();
using var c = menu.SistemBaglantisiOlustur();
await c.OpenAsync(ct);
// Serializable isolation with UPDLOCK and HOLDLOCK locks the row, or its key range when the row is
// missing. A concurrent save for the same user and company therefore waits, then sees the bumped
// revision and gets 409.
using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
using var q = Command(c);
q.Transaction = (SqlTransaction)tx;
q.CommandText = "SELECT Revision,PreferencesJson FROM dbo.WebPreferences WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketId=@company";
long current = 0;
ErpPreferences? currentValues = null;
using (var r = await q.ExecuteReaderAsync(ct))
{
if (await r.ReadAsync(ct))
{
current = r.GetInt64(0);
currentValues = JsonSerializer.Deserialize<ErpPreferences>(r.GetString(1), Json);
}
}
// A missing row gives current 0, so only revision 0 can create it.
if (current != input.Revision)
throw new CardRuleException("Ayarlar başka bir sekmede değişti. Yenileyip tekrar deneyin.", 409);
// Stored extra settings are kept and input keys overwrite them case-insensitively, so keys can be
// added or changed here but never removed. For example, stored {A:1} merged with input {a:2,B:3}
// gives {A:2,B:3}.
var settings = currentValues?.AdditionalSettings?.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase) ?? new(StringComparer.OrdinalIgnoreCase);
foreach (var pair in input.Values.AdditionalSettings ?? [])
settings[pair.Key] = pair.Value;
// An empty map is stored as null rather than an empty object.
var values = input.Values with { AdditionalSettings = settings.Count == 0 ? null : settings };
q.Parameters.Add("@json", SqlDbType.NVarChar, -1).Value = JsonSerializer.Serialize(values, Json);
q.Parameters.Add("@revision", SqlDbType.BigInt).Value = current + 1;
var user = menu.AktifKullanici.DisplayName;
// Truncating to 230 characters leaves room for the 10-character suffix within the 250-character
// parameter.
q.Parameters.Add("@name", SqlDbType.NVarChar, 250).Value = ((user.Length > 230 ? user[..230] : user) + " · Web App");
// Updates the row or inserts it if missing, and always appends an audit row carrying the new
// revision, all within the same transaction.
q.CommandText = "UPDATE dbo.WebPreferences SET PreferencesJson=@json,Revision=@revision,Kaynak=N'Web App',DuzeltenKullaniciAdiSoyadi=@name,GuncellenmeZamaniUtc=SYSUTCDATETIME() WHERE KullaniciId=@user AND SirketId=@company; IF @@ROWCOUNT=0 INSERT dbo.WebPreferences(KullaniciId,SirketId,PreferencesJson,Revision,Kaynak,DuzeltenKullaniciAdiSoyadi,GuncellenmeZamaniUtc) VALUES(@user,@company,@json,@revision,N'Web App',@name,SYSUTCDATETIME()); INSERT dbo.WebPreferencesAudit(KullaniciId,SirketId,Revision,Kaynak,KullaniciAdiSoyadi,TarihUtc) VALUES(@user,@company,@revision,N'Web App',@name,SYSUTCDATETIME());";
await q.ExecuteNonQueryAsync(ct);
await tx.CommitAsync(ct);
// The cache is updated to the committed state so that later Read calls in this instance see
// revision current + 1.
return loaded = new(true, Scope, current + 1, values, null);
}
/// <summary>
/// There is no retry: the client's revision and scope must match the cached snapshot exactly,
/// otherwise the user is asked to reload.
/// </summary>
internal async Task SaveReminder(string key, ReminderPreference value, long revision, string scope, CancellationToken ct)
{
var current = await Read(ct);
if (!current.Available) throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409);
if (current.Scope != scope || current.Revision != revision)
throw new CardRuleException("Anımsatmalar başka bir sekmede değişti. Yenileyip tekrar deneyin.", 409);
var states = current.Values.ReminderStates?.ToDictionary(p => p.Key, p => p.Value) ?? [];
states[key] = value;
await SaveCore(new(current.Values with { ReminderStates = states }, revision, scope), ct);
}
internal async Task SaveDalberaExcel(DalberaExcelRemembered values, CancellationToken ct)
{
for (int attempt = 0; ; attempt++)
{
loaded = null;
var current = await Read(ct);
if (!current.Available)
throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
try
{
await SaveCore(new(current.Values with { DalberaExcel = values }, current.Revision, current.Scope), ct);
return;
}
catch (CardRuleException ex) when (ex.Status == 409 && attempt < 2) { }
}
}
/// <summary>
/// Stores the acknowledged version under releaseNoticeVersion in AdditionalSettings, where
/// SaveCore's merge preserves the other keys.
/// </summary>
internal async Task<PreferencesSnapshot> AcknowledgeRelease(string version, string scope, CancellationToken ct)
{
for (int attempt = 0; ; attempt++)
{
loaded = null;
var current = await Read(ct);
if (!current.Available)
throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409);
if (current.Scope != scope)
throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
var additional = current.Values.AdditionalSettings?.ToDictionary(p => p.Key, p => p.Value) ?? [];
additional["releaseNoticeVersion"] = JsonSerializer.SerializeToElement(version);
try
{
return await SaveCore(new(current.Values with { AdditionalSettings = additional }, current.Revision, scope), ct);
}
catch (CardRuleException ex) when (ex.Status == 409 && attempt < 2) { }
}
}
SqlCommand Command(SqlConnection c)
{
SqlCommand q = new() { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
q.Parameters.Add("@user", SqlDbType.Int).Value = menu.AktifKullanici.Id;
q.Parameters.Add("@company", SqlDbType.Int).Value = menu.AktifSirket.Id;
return q;
}
/// <summary>
/// Each handler runs through Result so that domain, validation, JSON and SQL failures map to
/// consistent status codes.
/// </summary>
internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
{
app.MapPost("/api/preferences/incoming-invoice-period", async (IncomingInvoicePeriodPreference input, WebPreferencesStore store, CancellationToken ct) =>
await Result(async () =>
{
// Accepts year 0 to 9998 and month 0 to 12, and requires a scope so that SaveReportFilter checks
// the session.
if (string.IsNullOrWhiteSpace(input.Scope) || input.Year is < 0 or > 9998 || input.Month is < 0 or > 12)
throw new ArgumentException("Dönem tercihi geçersiz.");
return await store.SaveReportFilter("incoming-invoices:period", JsonSerializer.SerializeToElement(new { input.Year, input.Month }), ct, input.Scope);
}));
app.MapPost("/api/preferences/grid-layout", async (GridLayoutSave input, WebPreferencesStore store, CancellationToken ct) =>
await Result(async () =>
{
if (string.IsNullOrWhiteSpace(input.Form) || string.IsNullOrWhiteSpace(input.Grid) || input.Layout is null)
throw new ArgumentException("Tablo düzeni geçersiz.");
// With the user's SaveGridLayout preference off, the layouts stay as they are.
var current = await store.Read(ct);
if (!current.Values.SaveGridLayout) return current;
// Read back with the preferences (GET /api/preferences), under reportFilterMemory.
return await store.SaveReportFilter($"grid-layout:{input.Form}:{input.Grid}", JsonSerializer.SerializeToElement(input.Layout, Json), ct, input.Scope);
}));
app.MapPost("/api/preferences/accounting-code-order", async (AccountingCodeOrderPreference input, WebPreferencesStore store, CancellationToken ct) => await Result(() => store.SaveAccountingCodeOrder(input, ct)));
app.MapPost("/api/preferences/accounting-voucher-type", async (AccountingVoucherTypePreference input, WebPreferencesStore store, CancellationToken ct) => await Result(() => store.SaveAccountingVoucherType(input, ct)));
// May serve the cached snapshot when this instance has already read or saved.
app.MapGet("/api/preferences", async (WebPreferencesStore store, CancellationToken ct) => await Result(async () => await store.Read(ct)));
app.MapPost("/api/preferences/acknowledge-release", async (ReleaseNoticeAcknowledgement input, WebPreferencesStore store, CancellationToken ct) => await Result(async () =>
{
// Rejects acknowledgements sent by a page built for another server version, so the client reloads
// first.
if (input.Version != ApplicationBuildInfo.Version)
throw new CardRuleException("Uygulama sürümü değişti. Sayfayı yenileyiniz.", 409);
return await store.AcknowledgeRelease(input.Version, input.Scope, ct);
}));
app.MapPost("/api/preferences", async (PreferencesSave input, WebPreferencesStore store, CancellationToken ct) => await Result(async () => await store.Save(input, ct)));
}
/// <summary>
/// These are SQL Server error numbers: 207 and 208 are invalid column and object names, 229 and 230
/// are permission denials, -2 is a client timeout, and 1205 is deadlock victim selection.
/// </summary>
internal static string SqlError(int number) => number switch
{
207 or 208 => $"Ayar deposunda gerekli tablo veya alan bulunamadı (SQL {number}). Veritabanı güncelleme çalıştırınız.",
229 or 230 => $"Ayar kaydı için SQL erişim izni bulunmuyor (SQL {number}). SystemDb bağlantı kullanıcısının izinlerini kontrol edin.",
-2 => "Ayar kaydı sırasında süre aşıldı (SQL -2). Yeniden deneyin.",
1205 => "Ayar kaydı eşzamanlı başka bir işlemle çakıştı (SQL 1205). Yeniden deneyin.",
_ => $"Ayarlar kaydedilemedi veya okunamadı (SQL {number}). Web App Sunucu Logları içindeki hata kaydını sistem yöneticinize iletin."
};
/// <summary>
/// ErpAccessDeniedException gives 403 and CardRuleException keeps its own status. Validation gives
/// 400, unreadable stored JSON gives 409, and SqlException is recorded and returned as 503 with a
/// mapped message.
/// </summary>
static async Task<IResult> Result(Func<Task<PreferencesSnapshot>> action)
{
try { return Results.Ok(await action()); }
catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
catch (CardRuleException ex) { return Results.Problem(ex.Message, statusCode: ex.Status); }
catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
catch (JsonException) { return Results.Problem("Saklanan ayarlar okunamadı.", statusCode: 409); }
catch (SqlException ex) { WebAppRequestFailure.Record(ex); return Results.Problem(SqlError(ex.Number), statusCode: 503); }
}
}
