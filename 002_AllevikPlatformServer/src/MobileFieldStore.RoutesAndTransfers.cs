/*
 * Handles mobile route edits, and provides the helpers used when mobile collection records are
 * written into financial tables. ChangeRoute runs in one serializable transaction. It checks the
 * salesperson, then either removes route rows after a version check or adds route points after
 * customer, branch and duplicate checks, logging each change and committing at the end.
 * CollectionLines and CollectionVersion build a fingerprint of a collection head and its lines.
 * FinancialWrite fills required columns, rounds decimals and validates before writing;
 * TransferNumber, FinancialHeader, TransferCustomer and MarkTransferred number, write and stamp
 * transferred records on top of it.
 */
namespace Allevik.Platform.Server;

using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

internal sealed partial class MobileFieldStore {
	/// <summary>
	/// The remove flag picks the branch: true deletes the ids in input.Ids, false inserts
	/// input.Points for input.Day. The result counts added, skipped and removed rows.
	/// </summary>
	internal async Task<object> ChangeRoute(MobileRouteChange input, int user, string name, CancellationToken ct, bool remove) {
		MobileFieldSales.ValidateRoute(input, remove);
		// Serializable isolation plus the HOLDLOCK hints keeps checked rows and ranges locked
		// until commit. Any exception skips CommitAsync, so the finally Dispose rolls back every
		// delete, insert and log written so far.
		SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		try {
			List<Dictionary<string, object?>> salespeople = await Rows("SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company",
				transaction, ct, ("@code", input.Salesperson), ("@company", company));
			// Exactly one salesperson row must match the code in this company; zero or several
			// matches are treated as access denied.
			if (salespeople.Count != 1) throw new ErpAccessDeniedException();
			List<Dictionary<string, object?>> current = await Routes(input.Salesperson, transaction, ct);
			var added = 0;
			var skipped = 0;
			var removed = 0;
			if (remove) {
				// Each current row's own version is keyed by its ID and combined into one version
				// string. If the client listed the routes before another change, the strings
				// differ and removal is refused with 409.
				string version = CardRecordValues.Version(current.ToDictionary(r => Convert.ToString(r["ID"])!, r => (object?)CardRecordValues.Version(r)));
				if (version != input.Version) throw new CardRuleException("Rut listesi değişti. Yeniden listeleyin.", 409);
				// Repeated ids are handled once. An id outside this salesperson's current routes
				// denies the request, and earlier deletes in the loop roll back with it.
				foreach (int id in input.Ids.Distinct()) {
					if (!current.Any(r => Convert.ToInt32(r["ID"]) == id)) throw new ErpAccessDeniedException();
					_ = await Rows("DELETE dbo.ST_TABLO_RUT WHERE ID=@id AND FIRMNR=@company AND STKOD=@code",
						transaction, ct, ("@id", id), ("@company", company), ("@code", input.Salesperson));
					await Log(transaction, user, name, id, "Mobil rut kaydı çıkarıldı", false, ct, true);
					removed++;
				}
			} else foreach (MobileRoutePoint point in input.Points.DistinctBy(p => (p.CustomerCode, MobileFieldSales.Branch(p.BranchCode)))) {
				// Points repeating the same customer code and normalized branch are handled once.
				// The customer must be active, not of type 3, in this company and inside
				// CustomerScope; otherwise the request is denied.
				List<Dictionary<string, object?>> customers = await Rows("SELECT c.CariId FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.Kodu=@code AND c.SirketKodu=@company AND c.Aktif=1 AND c.Turu<>3 AND " + CustomerScope("c"),
					transaction, ct, ("@code", point.CustomerCode), ("@company", company));
				Dictionary<string, object?> customer = customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
				string value = MobileFieldSales.Branch(point.BranchCode);
				// A non-empty branch must match an active branch of this customer, by trimmed code
				// or by its id as text; a NULL Aktif counts as active.
				if (value.Length > 0 && (await Rows("SELECT CariSubeId FROM dbo.CariSube WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1 AND (LTRIM(RTRIM(Kodu))=@branch OR CONVERT(varchar(50),CariSubeId)=@branch)",
					transaction, ct, ("@id", customer["CariId"]), ("@company", company), ("@branch", value))) is var branches && branches.Count == 0) throw new ErpAccessDeniedException();
				// UPDLOCK with HOLDLOCK locks the match range, so concurrent requests cannot both
				// insert the same customer, day and branch. An existing match is counted as
				// skipped, not treated as an error.
				List<Dictionary<string, object?>> existing = await Rows("SELECT ID FROM dbo.ST_TABLO_RUT WITH(UPDLOCK,HOLDLOCK) WHERE FIRMNR=@company AND STKOD=@salesperson AND CARIKOD=@customer AND GUNNO=@day AND LTRIM(RTRIM(ISNULL(CariSubeKodu,'')))=@branch",
					transaction, ct, ("@company", company), ("@salesperson", input.Salesperson), ("@customer", point.CustomerCode), ("@day", input.Day), ("@branch", value));
				if (existing.Count > 0) { skipped++; continue; }
				Dictionary<string, object?> values = new() {
					["FIRMNR"] = company, ["STKOD"] = input.Salesperson, ["CARIKOD"] = point.CustomerCode, ["CariSubeKodu"] = value.Length == 0 ? null : value,
					["GUNNO"] = input.Day, ["TUMHAFTA"] = input.Weeks.All(w => w), ["ACIKBAKIYEFATURAKILIT"] = 1
				};
				// Weeks is read at indexes 0 to 3 into HAFTA1 to HAFTA4, so it needs at least four
				// entries. TUMHAFTA is true only when every entry is true.
				for (var i = 0; i < 4; i++) values["HAFTA" + (i + 1)] = input.Weeks[i];
				// Validated as an insert; the key returned by Write is the record id stored in the
				// log entry.
				SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, transaction, "ST_TABLO_RUT", timeout, ct), values, true);
				int row = await SqlRecordWriter.Write(connection, transaction, "ST_TABLO_RUT", "ID", 0, values, timeout, ct);
				await Log(transaction, user, name, row, "Mobil rut kaydı eklendi", true, ct, false);
				added++;
			}
			await transaction.CommitAsync(ct);
			return new { added, skipped, removed };
		} finally { transaction.Dispose(); }
	}
	/// <summary>
	/// Each call builds a new OrderAnalysisStore over this store's connection, company, timeout and
	/// customer access.
	/// </summary>
	internal Task<List<Dictionary<string, object?>>> AnalysisWarehouses(CancellationToken ct) =>
		new OrderAnalysisStore(connection, company, timeout, customerAccess).AnalysisWarehouses(ct);
	internal Task<List<Dictionary<string, object?>>> StockAnalysis(MobileStockAnalysis input, bool hidePrices, CancellationToken ct) =>
		new OrderAnalysisStore(connection, company, timeout, customerAccess).StockAnalysis(new OrderStockAnalysisInput(input.From, input.To, input.Warehouses, input.MaterialType), hidePrices, ct);

	/// <summary>
	/// Missing keys and nulls become "" or 0 in these readers. Short truncates, so Short("ABCDEF",
	/// 4) gives "ABCD".
	/// </summary>
	private static string Text(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
	private static decimal Number(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
	private static int Integer(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
	private static string Short(string value, int length) => value.Length <= length ? value : value[..length];

	/// <summary>
	/// With no transaction no lock hint is added. readOnly takes shared HOLDLOCK; otherwise UPDLOCK
	/// is added so the caller can update the lines later in the same transaction.
	/// </summary>
	internal Task<List<Dictionary<string, object?>>> CollectionLines(int id,
		SqlTransaction? transaction, CancellationToken ct, bool readOnly = false) => Rows(
		"SELECT * FROM dbo.ST_TABLO_TAHSILATDETAY " + (transaction == null ? "" : readOnly ? "WITH(HOLDLOCK)" : "WITH(UPDLOCK,HOLDLOCK)") +
		" WHERE FISID=@id ORDER BY ID", transaction, ct, ("@id", id));
	/// <summary>
	/// Starts from every head column, then adds one "line:&lt;ID&gt;" entry per line holding that
	/// line's own version, and versions the whole set.
	/// </summary>
	internal async Task<string> CollectionVersion(int id, SqlTransaction? transaction, CancellationToken ct, bool readOnly = false) {
		Dictionary<string, object?> head = await CollectionRow(id, transaction, ct, readOnly);
		Dictionary<string, object?> graph = new(head);
		foreach (var line in await CollectionLines(id, transaction, ct, readOnly))
			graph["line:" + line["ID"]] = CardRecordValues.Version(line);
		return CardRecordValues.Version(graph);
	}

	private async Task<int> FinancialWrite(SqlTransaction transaction, string table, string key, int id,
		Dictionary<string, object?> values, CancellationToken ct) {
		// Works on a copy, so the caller's dictionary is not changed. ProjeId is dropped only for
		// CariHareketFisleri.
		values = new(values);
		if (table == "CariHareketFisleri") values.Remove("ProjeId");
		List<Dictionary<string, object?>> schema = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
		// A non-nullable column without identity, computed value, default or supplied value gets
		// false if it is bit and 0 if it is numeric. Other types stay unset.
		foreach (var column in schema.Where(c => c["nullable"] is false && c["identityColumn"] is false &&
			c["generated"] is false && Convert.ToInt32(c["defaultId"]) == 0 && !values.ContainsKey(Convert.ToString(c["name"])!)))
			if (Convert.ToString(column["type"]) == "bit") values[Convert.ToString(column["name"])!] = false;
			else if (Convert.ToString(column["type"]) is "int" or "smallint" or "tinyint" or "decimal" or "numeric" or "bigint" or "float" or "real")
				values[Convert.ToString(column["name"])!] = 0;
		// ToArray lets the loop overwrite entries. Decimals bound for decimal or numeric columns
		// are rounded to the column scale, capped at 28, midpoint away from zero: 12.345 at scale
		// 2 becomes 12.35.
		foreach (var pair in values.ToArray()) if (pair.Value is decimal decimalValue) {
			Dictionary<string, object?>? column = schema.SingleOrDefault(s => object.Equals(s["name"], pair.Key));
			if (column is { } && Convert.ToString(column["type"]) is "decimal" or "numeric")
				values[pair.Key] = decimal.Round(decimalValue, Math.Min(28, Convert.ToInt32(column["scale"])), MidpointRounding.AwayFromZero);
		}
		// An id of 0 is validated and written as a new row.
		SqlRecordSchema.Validate(schema, values, id == 0);
		return await SqlRecordWriter.Write(connection, transaction, table, key, id, values, timeout, ct);
	}

	/// <summary>
	/// Takes the first standard template with a non-blank preview. It refuses if that number
	/// already exists as No for this company in the table, then consumes the template and returns
	/// the preview.
	/// </summary>
	private async Task<string> TransferNumber(SqlTransaction transaction, int module, int operation, string table, string key,
		MobileTransferContext user, CancellationToken ct) {
		var scope = new ErpNumberScope(company, user.User, branch, module, operation);
		ErpNumberOption[] options = await ErpNumbering.Read(connection, transaction, scope, ct, true);
		ErpNumberOption template = options.FirstOrDefault(n => n.Mode == "standard" && !string.IsNullOrWhiteSpace(n.Preview))
			?? throw new CardRuleException($"{module}/{operation} için geçerli numara şablonu bulunamadı.", 409);
		List<Dictionary<string, object?>> existing = await Rows($"SELECT TOP(1) [{key}] FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number",
			transaction, ct, ("@company", company), ("@number", template.Preview));
		if (existing.Count > 0) throw new CardRuleException("Numara zaten kayıtlı. Numara şablonunu kontrol edin.", 409);
		await ErpNumbering.Consume(connection, transaction, scope, template.Mode, template.Id, template.Preview, ct);
		return template.Preview;
	}
	/// <summary>
	/// Durumu starts at 0, the insert time is local server time, and the user name gets a " · Web
	/// App" suffix.
	/// </summary>
	private Dictionary<string, object?> FinancialHeader(MobileTransferContext user, DateTime date, string number, int type, int? salesperson, int? project, bool hidden) => new() {
		["SirketKodu"] = company, ["BolumKodu"] = branch, ["Tarih"] = date, ["No"] = number, ["Turu"] = type, ["Durumu"] = 0,
		["GizliBelge"] = hidden, ["PlasiyerId"] = salesperson, ["ProjeId"] = project, ["EklemeZamani"] = DateTime.Now,
		["EkleyenKullaniciId"] = user.User, ["EkleyenKullaniciAdiSoyadi"] = user.Name + " · Web App"
	};
	/// <summary>
	/// Writes one credit line with the full amount as Alacak, Tutar and AcikTutar. For module 2 the
	/// currency amount and rate are 0; otherwise the currency amount equals the amount and the rate
	/// is null. Number, date, salesperson, project and hidden flag come from the header.
	/// </summary>
	private async Task TransferCustomer(SqlTransaction transaction, Dictionary<string, object?> header, int document, int module,
		int type, int customer, decimal amount, DateTime? due, string description, CancellationToken ct) => await FinancialWrite(transaction, "CariHareketleri", "ID", 0, new() {
		["SirketKodu"] = company, ["BolumKodu"] = branch, ["CariId"] = customer, ["HareketBelgeId"] = document, ["HareketModul"] = module,
		["Turu"] = type, ["GirisCikisKodu"] = 1, ["Borc"] = 0m, ["Alacak"] = amount, ["Tutar"] = amount, ["AcikTutar"] = amount,
		["DovizTuru"] = 1, ["DovizTutar"] = module == 2 ? 0m : amount, ["DovizKuru"] = module == 2 ? 0m : null, ["No"] = header["No"],
		["BelgeNo"] = header["No"], ["BelgeOzelKodu"] = header.GetValueOrDefault("Ozelkod"), ["Tarih"] = header["Tarih"], ["Vade"] = due,
		["KayitTarihi"] = DateTime.Now, ["Aciklama"] = description, ["PlasiyerId"] = header["PlasiyerId"],
		["ProjeId"] = header["ProjeId"], ["GizliBelge"] = header["GizliBelge"], ["AmbarId"] = -1
	}, ct);
	/// <summary>
	/// Stamps the source row with the transfer number, user, time and flag. The table name goes
	/// into the SQL text in brackets rather than as a parameter.
	/// </summary>
	private async Task MarkTransferred(SqlTransaction transaction, string table, int id, string number,
		MobileTransferContext user, CancellationToken ct) => _ = await Rows(
		"UPDATE dbo.[" + table + "] SET NETSISFISNO=@number,NETSISAKTARIMYAPAN=@user,NETSISAKTARIMZAMAN=@now,NETSISAKTARIM=1 WHERE ID=@id",
		transaction, ct, ("@id", id), ("@number", number), ("@user", user.Name + " · Web App"), ("@now", DateTime.Now));
}
