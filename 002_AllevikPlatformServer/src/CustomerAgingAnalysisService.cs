/*
 * Each request is gated by the service before the store touches the company database. Demo mode
 * answers options and customer search with placeholders and rejects report and detail. Outside
 * demo, Access loads the menu, fetches the user's customer scope and checks the monetary-fields
 * flag. Report fills a temp table of in-scope customers inside a serializable transaction, sums
 * debits into date bands and lets CustomerAgingAnalysisRules.Close reshape each row. Detail reads
 * the company's monthly rate from the system database and delegates to CustomerAgingDetailStore on
 * the same transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

sealed class CustomerAgingAnalysisService(
	FormMenu menu,
	ErpIdentityService identities,
	ErpDatabaseSettings settings,
	IConfiguration configuration,
	CustomerAgingAnalysisStore store)
{
	/// <summary>
	/// Re-evaluated on every read. It is true when the database is not configured or
	/// Platform:ForceDemo is true; a missing key reads as false.
	/// </summary>
	private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
	internal async Task<CustomerAccess> Access(CancellationToken ct)
	{
		// YukleAsync must run first, because AktifKullanici and SirketNo are read from the loaded
		// menu.
		await menu.YukleAsync(ct);
		var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "4-3-13");
		await using var c = menu.SistemBaglantisiOlustur();
		await c.OpenAsync(ct);
		var data = await SqlRowReader.Read(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user", settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
		// Access is denied unless exactly one user row exists. A non-admin is also denied when the
		// flag is true; a null or false value passes.
		if (data.Count != 1 || (!menu.AktifKullanici.Admin && data[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)) throw new ErpAccessDeniedException();
		// Scopes above 500 codes or departments are rejected with 409 before any report SQL is
		// built.
		if (access.Codes.Count > 500 || access.Departments.Count > 500)
			throw new CardRuleException("Yaşlandırma analizi yetki kapsamı sınırını aşıyor.", 409, null);
		return access;
	}
	internal async Task<object> Options(CancellationToken ct)
	{
		// Access is called here only for its checks, and its result is discarded.
		if (!Demo) await Access(ct);
		var options = Demo ? null : await store.Options(ct);
		return new
		{
			demo = Demo,
			options,
			movementStatuses = CustomerCardFields.All.Single(f => f.Key == "KullanimTuru").Options.Prepend(new("-1", "Tanımsız")),
			sectors = CustomerSectorOptions.All.Prepend(new("-1", "Tanımsız")),
			notice = Demo ? "Örnek ortamda gerçek yaşlandırma raporu üretilmez." : "ERP kaynaklı beş yaşlandırma modu. FIFO yalnız görüntüleme hesabıdır.",
		};
	}
	internal async Task<object> Report(CustomerAgingAnalysisFilter f, CancellationToken ct)
	{
		// Validation runs before the demo check, so a bad filter returns 400 even in demo mode.
		CustomerAgingAnalysisRules.Validate(f);
		if (Demo) throw new CardRuleException("Örnek ortamda gerçek yaşlandırma analizi üretilemez.", 409, null);
		return await store.Report(f, await Access(ct), ct);
	}
	internal async Task<object> Customers(string? search, CancellationToken ct)
	{
		// The length check precedes the demo branch. A null search is passed to the store as an
		// empty string.
		if ((search?.Length ?? 0) > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
		return Demo ? new { items = Array.Empty<object>() } : await store.Customers(search ?? "", await Access(ct), ct);
	}
	internal async Task<object> Detail(CustomerAgingDetailFilter f, CancellationToken ct)
	{
		// Detail's filter is validated inside the store, after Access has run.
		if (Demo) throw new CardRuleException("Örnek ortamda gerçek yaşlandırma detayı üretilemez.", 409, null);
		return await store.Detail(f, await Access(ct), ct);
	}
}

sealed class CustomerAgingAnalysisStore(FormMenu menu, ErpDatabaseSettings settings)
{
	internal async Task<object> Customers(string search, CustomerAccess access, CancellationToken ct)
	{
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		return new { items = await CustomerLookupReader.Read(c, menu.SirketNo, access, search, settings.CommandTimeoutSeconds, ct, false, true, false) };
	}
	internal async Task<object> Options(CancellationToken ct)
	{
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		var projects = await SqlRowReader.Read(c, null, "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
		var people = await SqlRowReader.Read(c, null, "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
		// A group code spread over several rows collapses to one row, and MAX(Adi) picks its name.
		var groups = await SqlRowReader.Read(c, null, "SELECT GrupKodu code,MAX(Adi) name FROM dbo.CariGruplari WHERE SirketKodu=@company GROUP BY GrupKodu ORDER BY GrupKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
		return new { projects, people, groups };
	}
	internal async Task<object> Report(CustomerAgingAnalysisFilter f, CustomerAccess access, CancellationToken ct)
	{
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		// The temp tables belong to this connection's session. The serializable transaction keeps
		// the rows read by both batches stable until commit.
		await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		// Today comes from the database server's clock, so the band bounds and DATEDIFF use the
		// same date.
		var today = (DateTime)(await SqlRowReader.Read(c, tx, "SELECT CONVERT(date,GETDATE()) today", settings.CommandTimeoutSeconds, ct))[0]["today"];
		var bands = CustomerAgingAnalysisRules.Bands(f.Mode, today);
		await using (var create = new SqlCommand("CREATE TABLE #AgingCards(id int PRIMARY KEY,code nvarchar(max),name nvarchar(max),salesperson nvarchar(max),district nvarchar(max),city nvarchar(max),groupCode nvarchar(max),groupName nvarchar(max),usage int,sector int)", c, tx) { CommandTimeout = settings.CommandTimeoutSeconds })
			await create.ExecuteNonQueryAsync(ct);
		await using SqlCommand q = new() { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
		q.Parameters.AddWithValue("@company", menu.SirketNo);
		string listSetup = "";
		// Adds an xml parameter to q and appends its materialization statement to listSetup, which
		// is prefixed to the insert batch. It returns the row source used in the IN subquery.
		string Xml<T>(string name, IEnumerable<T> values) { q.Parameters.Add(name, SqlDbType.Xml).Value = SqlXmlList.Serialize(values).Xml; listSetup += SqlXmlList.Materialize(name); return SqlXmlList.Rows(name); }
		string scope = MaterialService.Scope(q, access, "CAR");
		// Hidden customer types are excluded only when access is restricted.
		if (!access.Unrestricted && access.HiddenTypes.Count > 0) scope += " AND CAR.Turu NOT IN(SELECT CONVERT(smallint,value) FROM " + Xml("@types", access.HiddenTypes) + ")";
		if (f.Usages is { Length: > 0 }) scope += " AND COALESCE(CAR.KullanimTuru,-1) IN(SELECT CONVERT(int,value) FROM " + Xml("@usages", f.Usages) + ")";
		if (f.Sectors is { Length: > 0 }) scope += " AND COALESCE(CAR.SektorKodu,-1) IN(SELECT CONVERT(int,value) FROM " + Xml("@sectors", f.Sectors) + ")";
		// A zero id or an empty string disables the matching SQL condition.
		q.Parameters.AddWithValue("@from", f.CodeFrom.Trim()); q.Parameters.AddWithValue("@to", f.CodeTo.Trim()); q.Parameters.AddWithValue("@project", f.ProjectId); q.Parameters.AddWithValue("@person", f.SalespersonId); q.Parameters.AddWithValue("@customer", f.CustomerId); q.Parameters.AddWithValue("@tax", f.TaxId.Trim());
		// Any status other than "all" or "active" selects inactive customers.
		var status = f.Status == "all" ? "" : f.Status == "active" ? "AND CAR.Aktif=1" : "AND CAR.Aktif=0";
		// TOP(20001) reads one row past the limit. For example, 25,000 matches insert 20,001 rows,
		// the count returns 20001, and the next check rejects the report without ever loading the
		// rest.
		q.CommandText = $"SET NOCOUNT ON; {listSetup}INSERT INTO #AgingCards(id,code,name,salesperson,district,city,groupCode,groupName,usage,sector)\r\nSELECT TOP(20001) CAR.CariId id,CAR.Kodu code,CAR.Adi name,\r\n (SELECT p.Adi FROM dbo.Plasiyer p WHERE p.PlasiyerId=CAR.PlasiyerId AND p.SirketKodu=CAR.SirketKodu) salesperson,\r\n CAR.Ilce district,CAR.Il city,CAR.GrupKodu groupCode,\r\n (SELECT g.Adi FROM dbo.CariGruplari g WHERE g.GrupKodu=CAR.GrupKodu AND g.SirketKodu=CAR.SirketKodu) groupName, CAR.KullanimTuru usage, CAR.SektorKodu sector\r\nFROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND ({scope})\r\n {status}\r\n AND (@from=N'' OR CAR.Kodu>=@from) AND (@to=N'' OR CAR.Kodu<=@to)\r\n AND (@project=0 OR CAR.ProjeId=@project) AND (@person=0 OR CAR.PlasiyerId=@person)\r\n AND (@customer=0 OR CAR.CariId=@customer) AND (@tax=N'' OR CAR.VergiNo=@tax OR CAR.TckNo=@tax)\r\n;\r\nSELECT COUNT(*) count FROM #AgingCards;";
		int count = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
		if (count > 20000) throw new CardRuleException("Yaşlandırma analizi 20.000 cari sınırını aşıyor. Cari kod aralığını daraltın; kısmi rapor oluşturulmadı.", 409, null);
		// The second batch reuses q, so the old parameters are cleared. #AgingCards survives
		// because the session is the same.
		q.Parameters.Clear(); q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@today", today);
		string dept = CustomerFinancialReader.DepartmentScope(q, access.Unrestricted ? null : access.Departments);
		// Modes starting with "transaction" age by transaction date. All other modes use the due
		// date, falling back to the transaction date when Vade is null.
		string date = f.Mode.StartsWith("transaction") ? "h.Tarih" : "COALESCE(h.Vade,h.Tarih)";
		// A band with MinDays uses an inclusive day range: band 2 with 31..60 yields
		// "DATEDIFF(day,date,@today) BETWEEN @min2 AND @max2". Otherwise From is an inclusive
		// lower bound, strict for the future band in months modes, and Until is an exclusive upper
		// bound.
		string BandClause(AgingBand band, int index)
		{
			if (band.MinDays is { } min)
			{
				q.Parameters.AddWithValue("@min" + index, min); q.Parameters.AddWithValue("@max" + index, band.MaxDays!.Value);
				return $"DATEDIFF(day,{date},@today) BETWEEN @min{index} AND @max{index}";
			}
			var clauses = new List<string>();
			if (band.From is not null) { q.Parameters.AddWithValue("@start" + index, band.From.Value); clauses.Add(date + (f.Mode.EndsWith("months") && band.Field == "future" ? ">" : ">=") + "@start" + index); }
			if (band.Until is not null) { q.Parameters.AddWithValue("@end" + index, band.Until.Value); clauses.Add(date + "<@end" + index); }
			return string.Join(" AND ", clauses);
		}
		// Band parameters are added lazily when string.Join enumerates this query, which happens
		// before the command executes. Bands sum only debits, while balance is debit minus credit.
		var cases = bands.Select((b, i) => $"SUM(CASE WHEN {BandClause(b, i)} THEN h.Borc ELSE 0 END) [{b.Field}]");
		// The LEFT JOIN keeps customers without qualifying movements, and COALESCE reports them as
		// zero.
		q.CommandText = $"SELECT h.CariId,SUM(h.Borc-h.Alacak) balance,{string.Join(',', cases)} INTO #AgingAmounts\r\nFROM dbo.CariHareketleri h JOIN #AgingCards a ON a.id=h.CariId\r\nWHERE h.SirketKodu=@company AND h.GirisCikisKodu<>0 {dept} GROUP BY h.CariId;\r\nSELECT a.*,COALESCE(m.balance,0) balance,{string.Join(',', bands.Select(b => $"COALESCE(m.[{b.Field}],0) [{b.Field}]"))}\r\nFROM #AgingCards a LEFT JOIN #AgingAmounts m ON m.CariId=a.id ORDER BY a.code,a.id;";
		var items = new List<Dictionary<string, object?>>();
		await using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
		{
			var row = new Dictionary<string, object?>();
			for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
			var balance = Convert.ToDecimal(row["balance"]);
			var amounts = bands.Select(b => Convert.ToDecimal(row[b.Field])).ToArray();
			// Close takes the balance and the band debits in band order, and its result overwrites
			// each band positionally. Total keeps the raw balance.
			var closed = CustomerAgingAnalysisRules.Close(f.Mode, balance, amounts, f.Fifo);
			for (int i = 0; i < bands.Length; i++) row[bands[i].Field] = closed[i];
			row["total"] = balance; items.Add(row);
		}
		// Commit happens only after every row is read. An earlier exception disposes the
		// transaction without committing it.
		await tx.CommitAsync(ct);
		return new { items, bands, asOf = DateOnly.FromDateTime(today), filter = f, notice = "Görüntüleme hesabıdır. Kapanmamışları FIFO kapat seçeneği hareketleri veritabanında kapatmaz; boş vade işlem tarihi olarak hesaplanır." };
	}
	internal async Task<object> Detail(CustomerAgingDetailFilter f, CustomerAccess access, CancellationToken ct)
	{
		// This covers every Detail filter check shown. Groups are limited to 500 non-null entries
		// of at most 100 characters.
		if (f.CustomerId <= 0 || f.Sort is not ("date" or "due") || f.Status is not ("all" or "active" or "inactive") || f.ProjectId < 0 || f.SalespersonId < 0 || (f.Groups?.Length ?? 0) > 500 || f.Groups?.Any(g => g is null || g.Length > 100) == true)
			throw new ArgumentException("Geçerli cari ve detay filtreleri seçin.");
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		// The rate stays 5 when the column is null.
		decimal rate = 5;
		await using (var system = menu.SistemBaglantisiOlustur())
		{
			await system.OpenAsync(ct);
			var rateData = await SqlRowReader.Read(system, null, "SELECT AylikValorFaizOrani FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
			if (rateData.Count != 1) throw new ErpAccessDeniedException();
			rate = Convert.ToDecimal(rateData[0]["AylikValorFaizOrani"] ?? 5m);
		}
		// The detail store shares this connection and transaction.
		return await new CustomerAgingDetailStore(c, tx, menu.SirketNo, settings.CommandTimeoutSeconds).Read(f, access, rate, ct, null);
	}
}
