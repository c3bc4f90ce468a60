/*
 * Stores three kinds of company-scoped mail records in SQL Server: scheduled report tasks, event
 * mail tasks and report queries. The kind string picks the main table, the parameter table, the
 * foreign-key column and the client-editable fields. List returns a summary per record. Read
 * returns a record with its parameters, its timers and a version token. Change serializes edits
 * per company with a session lease and a serializable transaction, then checks the version,
 * validates, writes the record and its children, logs the action and commits.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allevik.Platform.Server;

/// <summary>
/// The connection, the company context and the command timeout are shared by every query. The
/// optional authorize callback runs inside each Change transaction before any row is read.
/// </summary>
internal sealed class EmailEngineStore(SqlConnection c, BankContext context, int timeout, Func<SqlTransaction, CancellationToken, Task>? authorize = null)
{
	private SqlConnection connection = c; private BankContext bank = context; private int commandTimeout = timeout; private Func<SqlTransaction, CancellationToken, Task>? authorizer = authorize;
	/// <summary>
	/// An unknown kind throws here, so every path that builds SQL through Table rejects bad kinds
	/// before touching the database.
	/// </summary>
	internal static string Table(string kind) => kind switch { "tasks" => "EmailEngine", "events" => "EmailEngineEvent", "queries" => "EmailRaporSorgu", _ => throw new ArgumentException("Mail modu geçersiz.") };
	/// <summary>
	/// Tasks and events share the EmailEngineId foreign-key name but keep separate parameter
	/// tables; only queries use EmailRaporId.
	/// </summary>
	internal static string Program(string kind) => kind == "events" ? "36-002" : "36-001"; internal static string Label(string kind) => kind == "queries" ? "Mail rapor sorgusu" : kind == "events" ? "Event mail rapor görevi" : "Mail rapor görevi"; internal static string ParameterTable(string kind) => kind == "queries" ? "EmailRaporSorguParametre" : kind == "events" ? "EmailEngineEventSorguParametre" : "EmailEngineSorguParametre"; internal static string ForeignKey(string kind) => kind == "queries" ? "EmailRaporId" : "EmailEngineId";
	/// <summary>
	/// Queries and tasks return different column lists. Both filter on the current company and
	/// order by Id.
	/// </summary>
	internal Task<List<Dictionary<string, object?>>> List(string kind, CancellationToken ct) => SqlRowReader.Read(connection, null, "SELECT " + (kind == "queries" ? "Id,SorguAdi,Aciklama,RaporGrubu,ReportTuru,Ekleyen,EklemeTarihi,Duzenleyen,DuzenlemeTarihi" : "Id,GorevAdi,GorevAciklamasi,MailAlici,MailKonu,EmailSorguId,RaporCiktiTuru,AcikKuyrukta,Tanimlayan,TanimlamaZamani,SonCalismaZaman,SonLog") + " FROM dbo." + Table(kind) + " WHERE SirketKodu=@company ORDER BY Id", commandTimeout, ct, ("@company", bank.Company));
	/// <summary>
	/// A missing row, or a row owned by another company, throws ErpAccessDeniedException. The
	/// version hashes the row together with the joined versions of its parameter and timer rows, so
	/// editing any child also changes the token.
	/// </summary>
	internal async Task<(Dictionary<string, object?> Row, List<Dictionary<string, object?>> Queries, List<Dictionary<string, object?>> Timers, string? Version)> Read(string kind, int id, SqlTransaction? tx, CancellationToken ct)
	{
		// With a transaction, UPDLOCK and HOLDLOCK keep the rows read locked until commit. This
		// stops another save from slipping between the version check and the write.
		string? d = tx == null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
		Dictionary<string, object?>? row = (await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo." + Table(kind) + d + " WHERE Id=@id AND SirketKodu=@company", commandTimeout, ct, ("@id", id), ("@company", bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
		// Parameter rows have no company filter. They are reached only after the parent row passed
		// the company check above.
		var parameters = await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo." + ParameterTable(kind) + d + " WHERE " + ForeignKey(kind) + "=@id ORDER BY Id", commandTimeout, ct, ("@id", id));
		// Only tasks have timers. Other kinds get an empty list, which contributes an empty string
		// to the version.
		var timers = kind == "tasks" ? await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.EmailEngineTimer" + d + " WHERE EmailEngineId=@id ORDER BY Id", commandTimeout, ct, ("@id", id)) : [];
		return (row, parameters, timers, CardRecordValues.Version(new Dictionary<string, object?>(row) { ["__parameters"] = string.Join('|', parameters.Select(CardRecordValues.Version)), ["__timers"] = string.Join('|', timers.Select(CardRecordValues.Version)) }));
	}
	private static readonly string[] Common = ["GorevAdi", "GorevAciklamasi", "MailAlici", "MailCC", "MailKonu", "EmailSorguId", "RaporCiktiTuru"];
	/// <summary>
	/// These are the only columns a client may send. Audit columns, SirketKodu and AcikKuyrukta are
	/// absent, so they can be set only by Change itself.
	/// </summary>
	internal static string[] Fields(string kind) => kind switch { "queries" => ["SorguAdi", "Aciklama", "RaporGrubu", "Sorgu", "Sorgu2", "Sorgu3", "ReportTuru", "DataMember", "ReporDesingLayout"], "events" => [.. Common, "MailBCC", "MailAliciDegisken", "MailAliciField", "MailKonuDegisken", "MailKonuField", "TetiklemeSorgusu", "TetiklemeIndexField", "TetiklemeIndexField2", "MailOnYazisi", "Turu"], "tasks" => [.. Common, "MailYazisiHtml"], _ => throw new ArgumentException("Mail modu geçersiz.") };
	/// <summary>
	/// Converts a JSON value to the type stored for its column. Integer keys accept a number or a
	/// numeric string, so "EmailSorguId": "12" becomes 12. Flag keys accept true/false or a string.
	/// The layout is decoded from base64, and the HTML body is stored as UTF-8 bytes.
	/// </summary>
	private static object? Value(string key, JsonElement value)
	{
		if (value.ValueKind == JsonValueKind.Null) return null;
		if (key is "EmailSorguId" or "ZamanPeryodi" or "RaporCiktiTuru" or "ReportTuru" or "Turu" or "ZamanSaat" or "ZamanDakika") return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : int.Parse(value.GetString()!); if (key is "AcikKuyrukta" or "DataMember" or "MailAliciDegisken" or "MailKonuDegisken") return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : bool.Parse(value.GetString()!); return key == "ReporDesingLayout" ? value.GetBytesFromBase64() : key == "MailYazisiHtml" ? Encoding.UTF8.GetBytes(value.GetString() ?? "") : value.GetString();
	}
	/// <summary>
	/// Id 0 inserts and a positive id updates or deletes. The saved id is returned.
	/// </summary>
	internal async Task<int> Change(string kind, EmailChange input, bool delete, CancellationToken ct)
	{
		Table(kind);
		if (input.Id < 0 || delete && input.Id == 0) throw new ArgumentException("Kayıt seçin.");
		// The lease is named per company and is held until the method ends, so concurrent saves
		// for one company run one at a time.
		await using SqlSessionLease gate = await SqlSessionLease.Acquire(connection, "Web App:EmailEngine:" + bank.CompanyId, ct);
		using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct); if (authorizer != null) await authorizer(tx, ct);
		int id = input.Id; Dictionary<string, object?>? old = null; List<Dictionary<string, object?>> oldParams = [], oldTimers = []; if (id > 0)
		{
			// A stale version is rejected with status 409 before anything is changed.
			var (record, parameters, timers, version) = await Read(kind, id, tx, ct); if (version != input.Version) throw new Application.CardRuleException("Mail kaydı değişti. Yeniden açın.", 409, null); old = record; oldParams = parameters; oldTimers = timers;
		}
		if (delete)
		{
			// Query records cannot be deleted through this method.
			if (kind == "queries") throw new ArgumentException("ERP rapor sorgusu ekranında sorgu silme komutu bulunmuyor.");
			// Child rows are removed before the parent row. For events this includes the
			// index-tracking rows.
			await Execute("DELETE dbo." + ParameterTable(kind) + " WHERE " + ForeignKey(kind) + "=@id", id, tx, ct);
			if (kind == "tasks") await Execute("DELETE dbo.EmailEngineTimer WHERE EmailEngineId=@id", id, tx, ct);
			if (kind == "events") await Execute("DELETE dbo.EmailEngineEventIndexTakip WHERE EmailEngineEventId=@id", id, tx, ct);
			await Execute("DELETE dbo." + Table(kind) + " WHERE Id=@id AND SirketKodu=@company", id, tx, ct);
		}
		else
		{
			// With Copy, the allowed columns of the old row seed the values and the input then
			// overrides them. The merged row is checked as a whole, so a name already stored
			// satisfies the required-name rule.
			var allowed = Fields(kind).ToHashSet(StringComparer.Ordinal); var input2 = input.Values ?? []; if (input2.Keys.Any(k => !allowed.Contains(k))) throw new ArgumentException("Mail alanı geçersiz."); var values = input.Copy && old != null ? old.Where(p => allowed.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value) : new Dictionary<string, object?>(); foreach (var item in input2) values[item.Key] = Value(item.Key, item.Value); var row = old == null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(old); foreach (var item in values) row[item.Key] = item.Value; if (string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault(kind == "queries" ? "SorguAdi" : "GorevAdi")))) throw new ArgumentException("Görev / sorgu adı girin."); if (kind != "queries")
			{
				// Recipients are parsed unless MailAliciDegisken is true. The subject is limited
				// to 500 characters with no line breaks. The linked query must exist for this
				// company; a null EmailSorguId converts to 0 and fails as access denied.
				var delegated = row.GetValueOrDefault("MailAliciDegisken"); if (delegated is not bool b || !b) ReportMailTransport.Parse(Convert.ToString(row.GetValueOrDefault("MailAlici")) ?? ""); foreach (string cc in new[] { "MailCC", "MailBCC" }) { string? s = Convert.ToString(row.GetValueOrDefault(cc)); if (!string.IsNullOrEmpty(s)) ReportMailTransport.Parse(s); } var subject = Convert.ToString(row.GetValueOrDefault("MailKonu")); if (subject != null && (subject.Length > 500 || subject.Any(ch => ch is '\n' or '\r'))) throw new ArgumentException("Mail konusu geçersiz."); int query = Convert.ToInt32(row.GetValueOrDefault("EmailSorguId")); await Read("queries", query, tx, ct);
			}
			// A copy becomes an insert. Old timer ids are dropped, so any positive timer id in the
			// input is rejected.
			if (input.Copy) { id = 0; oldTimers = []; }
			// Queries get a creator or editor stamp in Istanbul time. Tasks and events record the
			// sender, and saving a task always takes it off the open queue.
			if (kind == "queries") { values[id == 0 ? "Ekleyen" : "Duzenleyen"] = bank.UserName + " · Web App"; values[id == 0 ? "EklemeTarihi" : "DuzenlemeTarihi"] = MailScheduleRules.IstanbulNow(); }
			else { values["Gonderen"] = bank.UserName + " · Web App"; if (kind == "tasks") values["AcikKuyrukta"] = false; if (id == 0) { values["Tanimlayan"] = bank.UserName + " · Web App"; values["TanimlamaZamani"] = MailScheduleRules.IstanbulNow(); values["AcikKuyrukta"] = false; } }
			// SirketKodu is set only on insert. A null Parameters list leaves existing rows
			// untouched, except on a copy, which reuses the old parameters.
			if (id == 0) values["SirketKodu"] = bank.Company; SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, Table(kind), commandTimeout, ct), values, id == 0); id = await SqlRecordWriter.Write(connection, tx, Table(kind), "Id", id, values, commandTimeout, ct); var parameters = input.Parameters ?? (input.Copy ? FreeReportStore.Parameters(oldParams) : null);
			if (parameters != null)
			{
				// Allows at most 500 entries, no nulls, and no names repeated ignoring case; blank
				// names are not counted. The whole list then replaces the stored rows.
				if (parameters.Length > 500 || parameters.Any(p => p == null) || parameters.Where(p => !string.IsNullOrEmpty(p.Name)).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new ArgumentException("Parametre listesi geçersiz."); await Execute("DELETE dbo." + ParameterTable(kind) + " WHERE " + ForeignKey(kind) + "=@id", id, tx, ct);
				// Entries with a blank name are skipped rather than stored.
				foreach (var item in parameters.Where(p => !string.IsNullOrEmpty(p.Name))) { var parameter = new Dictionary<string, object?> { [ForeignKey(kind)] = id, ["Name"] = item.Name, ["Caption"] = item.Caption, ["Type"] = item.Type, ["Deger"] = item.Deger }; await Insert(ParameterTable(kind), parameter, tx, ct); }
			}
			// Allows at most 100 timers. A positive timer id must belong to this task and appear
			// once. Timers missing from the input are deleted after the loop.
			if (kind == "tasks" && input.Timers is { } timers) { if (timers.Length > 100) throw new ArgumentException("Zamanlama listesi çok uzun."); var keep = new HashSet<int>(); foreach (var timerInput in timers) { int timerId = timerInput.TryGetValue("Id", out var idElement) ? idElement.GetInt32() : 0; if (timerId > 0 && (!oldTimers.Any(r => Convert.ToInt32(r["Id"]) == timerId) || !keep.Add(timerId))) throw new ArgumentException("Zamanlama kimliği geçersiz.");
					// An empty ZamanGun or ZamanDegeri is turned back to null when it was null
					// before, so an unchanged timer is not seen as changed. The schedule is
					// validated only for new or changed timers.
					var timer = timerInput.Where(p => p.Key != "Id").ToDictionary(p => p.Key, p => Value(p.Key, p.Value)); if (timer.Keys.Any(k => k is not "ZamanPeryodi" and not "ZamanSaat" and not "ZamanDakika" and not "ZamanGun" and not "ZamanDegeri" and not "Aciklama")) throw new ArgumentException("Zamanlama alanı geçersiz."); var previous = oldTimers.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == timerId); if (previous != null) foreach (string nullable in new[] { "ZamanGun", "ZamanDegeri" }) if (previous.GetValueOrDefault(nullable) == null && timer.GetValueOrDefault(nullable) as string == "") timer[nullable] = null; if (previous == null || new[] { "ZamanPeryodi", "ZamanSaat", "ZamanDakika", "ZamanGun", "ZamanDegeri" }.Any(key => !Equals(timer.GetValueOrDefault(key), previous.GetValueOrDefault(key)))) MailScheduleRules.Validate(Schedule(timer)); timer["EmailEngineId"] = id; SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, "EmailEngineTimer", commandTimeout, ct), timer, timerId == 0); await SqlRecordWriter.Write(connection, tx, "EmailEngineTimer", "Id", timerId, timer, commandTimeout, ct);
				} foreach (var stale in oldTimers.Where(r => !keep.Contains(Convert.ToInt32(r["Id"])))) await Execute("DELETE dbo.EmailEngineTimer WHERE Id=@id", Convert.ToInt32(stale["Id"]), tx, ct);
			}
		}
		// The business log is written inside the transaction, so a logging failure rolls back the
		// save. A delete logs the old name and description.
		await ErpBusinessLog.Write(connection, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 36, kind == "events" ? 2 : 1, id, Label(kind) + (delete ? " silindi" : " kaydedildi"), !delete && (input.Id == 0 || input.Copy), ct, delete, null, delete ? ErpBusinessLog.Card(input.Id, old?.GetValueOrDefault(kind == "queries" ? "SorguAdi" : "GorevAdi"), old?.GetValueOrDefault(kind == "queries" ? "Aciklama" : "GorevAciklamasi")) : null); await tx.CommitAsync(ct); return id; }
	/// <summary>
	/// Missing integer fields become -1 and missing text fields become an empty string before
	/// schedule validation.
	/// </summary>
	internal static MailSchedule Schedule(IReadOnlyDictionary<string, object?> row) => new(Convert.ToInt32(row.GetValueOrDefault("ZamanPeryodi") ?? -1), Convert.ToInt32(row.GetValueOrDefault("ZamanSaat") ?? -1), Convert.ToInt32(row.GetValueOrDefault("ZamanDakika") ?? -1), Convert.ToString(row.GetValueOrDefault("ZamanGun")) ?? "", Convert.ToString(row.GetValueOrDefault("ZamanDegeri")) ?? "");
	/// <summary>
	/// Always inserts a new row, passing id 0 to the writer after schema validation.
	/// </summary>
	private async Task Insert(string table, Dictionary<string, object?> values, SqlTransaction tx, CancellationToken ct) { SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, table, commandTimeout, ct), values, true); await SqlRecordWriter.Write(connection, tx, table, "Id", 0, values, commandTimeout, ct); }
	private async Task Execute(string sql, int id, SqlTransaction tx, CancellationToken ct) { using SqlCommand q = new(sql, connection, tx) { CommandTimeout = commandTimeout }; q.Parameters.AddWithValue("@id", id); q.Parameters.AddWithValue("@company", bank.Company); await q.ExecuteNonQueryAsync(ct); }
}
