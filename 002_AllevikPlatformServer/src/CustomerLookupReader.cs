/*
 * Builds customer list queries on the Cariler table for one company: a type filter fragment, a
 * lightweight card search, and a fuller list that can add balance, last invoice and last receipt.
 * Each method adds parameters to the command it builds or receives, and a returned SQL fragment
 * only works on that same command. Access lists and hidden types narrow the results unless the
 * access is unrestricted.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerListSqlFilters
{
	internal static string TypeCondition(SqlCommand command, string type)
	{
		if (!CustomerListFilters.IsValid(type)) throw new ArgumentException("Cari tür filtresi geçersiz.");
		if (type == "all") return "1=1";
		if (type == "standard") return "Turu NOT IN (" + string.Join(',', CustomerListFilters.StandardExcluded) + ")";
		if (type == "with-lawyer") return "Turu IN (" + string.Join(',', CustomerListFilters.WithLawyerTypes) + ")";
		command.Parameters.Add("@type", System.Data.SqlDbType.SmallInt).Value = short.Parse(type);
		return "Turu=@type";
	}
}

internal static class CustomerLookupReader
{
	internal static async Task<List<Dictionary<string, object?>>> ReadCards(SqlConnection connection, string company, CustomerAccess access, string search, int timeout, CancellationToken ct, bool existingCustomers = false)
	{
		// Searches longer than 100 characters are rejected before any query runs, matching the
		// 100-character size of @search.
		if (search.Length > 100) throw new ArgumentException("Cari araması en fazla 100 karakter olabilir.");
		using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
		string customer = SqlAccessScope.Customer(command, access, "c");
		// An empty search matches every card, and otherwise the text must occur in the code or the
		// name. With existingCustomers, potential customers are left out and results are sorted by
		// name instead of code.
		command.CommandText = "SELECT c.CariId id,c.Kodu code,c.Adi name,c.Il city,c.Ilce district FROM dbo.Cariler c WHERE c.SirketKodu=@company AND " + customer + (existingCustomers ? " AND (c.PotansiyelMusteri IS NULL OR c.PotansiyelMusteri=0)" : "") + " AND (@search=N'' OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),c.Adi))>0) ORDER BY " + (existingCustomers ? "c.Adi" : "c.Kodu") + ",c.CariId";
		command.Parameters.Add("@company", System.Data.SqlDbType.VarChar, 100).Value = company;
		command.Parameters.Add("@search", System.Data.SqlDbType.NVarChar, 100).Value = search;
		return await MaterialService.Read(command, ct);
	}
	/// <summary>
	/// Returns a single fixed sample row shaped like Read's output with financial fields.
	/// </summary>
	internal static object[] Demo() => [new { id = 1, code = "DEMO001", name = "Örnek cari", salespersonId = 7, salesperson = "Örnek temsilci", city = "Antalya", district = "Muratpaşa", balance = 1200M, lastInvoiceDate = new DateTime(2026, 10, 1), lastInvoiceAmount = 1500M, lastReceiptDate = new DateTime(2026, 10, 2), lastReceiptAmount = 300M }];
	internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, string company, CustomerAccess access, string search, int timeout, CancellationToken ct, bool includeUntypedCustomers = false, bool includeFinancial = true, bool requireExplicitActive = false)
	{
		using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
		command.Parameters.Add("@company", System.Data.SqlDbType.VarChar, 100).Value = company;
		command.Parameters.Add("@search", System.Data.SqlDbType.NVarChar, 100).Value = search;
		// Every list is limited to the company, to cards whose Aktif is 1 or NULL, and to the
		// search text. requireExplicitActive then also drops cards whose Aktif is NULL.
		var conditions = new List<string> { "c.SirketKodu=@company", "(c.Aktif IS NULL OR c.Aktif=1)", "(@search=N'' OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),c.Adi))>0)" };
		if (requireExplicitActive) conditions.Add("c.Aktif=1");
		if (!access.Unrestricted)
		{
			conditions.Add(List("BolumKodu", access.Departments, "dept"));
			conditions.Add(List("YetkiKodu", access.Codes, "code"));
			for (int i = 0; i < access.HiddenTypes.Count; i++)
			{
				string p = "@type" + i;
				command.Parameters.Add(p, System.Data.SqlDbType.SmallInt).Value = access.HiddenTypes[i];
				// Because Turu<>@type is unknown for NULL, untyped cards are dropped unless
				// includeUntypedCustomers lets them through explicitly.
				conditions.Add(includeUntypedCustomers ? "(c.Turu IS NULL OR c.Turu<>" + p + ")" : "c.Turu<>" + p);
			}
		}
		string financial = includeFinancial ? ", COALESCE(b.balance,0) balance,f.Tarih lastInvoiceDate,f.GenelToplam lastInvoiceAmount,r.Tarih lastReceiptDate,r.Alacak lastReceiptAmount" : "";
		// Balance is debit minus credit over all of the card's ledger rows. The last invoice is
		// the newest document of type 7 to 9 with Durumu 0 or NULL, and the last receipt is the
		// newest ledger row of the listed types. OUTER APPLY keeps cards that have none of these.
		string joins = includeFinancial ? "\r\n OUTER APPLY(SELECT SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) balance FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=c.CariId)b\r\n OUTER APPLY(SELECT TOP(1) d.Tarih,d.GenelToplam FROM dbo.Belgeler d WHERE d.SirketKodu=@company AND d.CariId=c.CariId AND ISNULL(d.Durumu,0)=0 AND d.Turu IN(7,8,9) ORDER BY d.Tarih DESC,d.BelgeId DESC)f\r\n OUTER APPLY(SELECT TOP(1) h.Tarih,h.Alacak FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=c.CariId AND h.Turu IN(1,2,5,39,61,65,71,72,75) ORDER BY h.Tarih DESC,h.ID DESC)r" : "";
		// The CTE picks at most 101 cards by code before the salesperson and financial joins, so
		// the per-card subqueries run only for those rows.
		command.CommandText = $"WITH cards AS (SELECT TOP(101) c.CariId,c.Kodu,c.Adi,c.Il,c.Ilce,c.PlasiyerId,c.GizliBelgeOndeger FROM dbo.Cariler c WHERE {string.Join(" AND ", conditions)} ORDER BY c.Kodu,c.CariId)\r\n SELECT c.CariId id,c.Kodu code,c.Adi name,c.Il city,c.Ilce district,c.PlasiyerId salespersonId,c.GizliBelgeOndeger hiddenDefault,p.Adi salesperson{financial}\r\n FROM cards c LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=@company\r\n {joins} ORDER BY c.Kodu,c.CariId";
		using var reader = await command.ExecuteReaderAsync(ct);
		var rows = new List<Dictionary<string, object?>>();
		// Each row becomes a dictionary keyed by column alias, with database NULL mapped to null.
		while (await reader.ReadAsync(ct)) { var row = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); rows.Add(row); }
		return rows;

		string List(string field, IReadOnlyList<string> values, string prefix)
		{
			// More than 500 allowed values is treated as an access denial.
			if (values.Count > 500) throw new ErpAccessDeniedException();
			// Select is lazy, so the parameters are added once, when string.Join enumerates the
			// names.
			var names = values.Select((value, i) => { string n = "@" + prefix + i; command.Parameters.Add(n, System.Data.SqlDbType.NVarChar, 200).Value = value; return n; });
			string joined = string.Join(',', names);
			// Blank or NULL field values always pass. With departments A and B the result is
			// (c.[BolumKodu] IS NULL OR c.[BolumKodu]='' OR c.[BolumKodu] IN (@dept0,@dept1)), and
			// with no values only blank or NULL pass.
			return "(c.[" + field + "] IS NULL OR c.[" + field + "]=''" + (joined.Length > 0 ? " OR c.[" + field + "] IN (" + joined + ")" : "") + ")";
		}
	}
}
