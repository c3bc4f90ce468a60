/*
 * Builds one customer's lifecycle view inside a single serializable transaction. The customer
 * profile and creation time are always returned. When money data is requested, the view also holds
 * ledger totals, average settlement days, risk, turnover ranks and a merged event timeline. Every
 * query goes through the local Query helper on the same connection and transaction, so that
 * transaction is opened first and committed only at the end of whichever branch runs.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class CustomerLifecycleStore(SqlConnection connection, string company, int timeout)
{
	internal async Task<object> Read(int id, CustomerAccess access, bool money, DateTime today, CancellationToken ct)
	{
		using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
		var customer = await new CustomerInspectionStore(connection, company, timeout).Customer(id, access, tx, ct);
		// Single throws unless the company and id match exactly one customer row.
		customer["createdAt"] = (await Query("SELECT EklemeZamani createdAt FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id")).Single()["createdAt"];
		// Without money, the transaction is committed here and only the customer, readOnly false
		// and asOf are returned.
		if (!money)
		{ await tx.CommitAsync(ct); return new { customer = customer, readOnly = false, asOf = today }; }
		// SUM without GROUP BY always yields one row, and COALESCE turns an empty ledger into 0
		// and 0, so Single does not throw here.
		var totals = (await Query("SELECT COALESCE(SUM(Borc),0) debit,COALESCE(SUM(Alacak),0) credit FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id")).Single();
		var rows = await Query("SELECT Vade due,KayitTarihi recorded FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id AND Vade IS NOT NULL AND KayitTarihi IS NOT NULL");
		// Only entries that have both a due date and a record date feed the average, and
		// AverageDays decides how they are combined.
		decimal average = CustomerLifecycleRules.AverageDays(rows.Select(r => ((DateTime?)Convert.ToDateTime(r["due"]), (DateTime?)Convert.ToDateTime(r["recorded"]))));
		var risk = await CustomerRiskReader.Read(connection, tx, company, id, timeout, ct);
		// Ledger entries are capped at the 1000 newest, and each gets a fixed source label and a
		// title looked up from its type code.
		var events = await Query("SELECT TOP(1000) ID id,Tarih date,Aciklama description,COALESCE(Borc,0) debit,COALESCE(Alacak,0) credit,BelgeNo number,COALESCE(Turu,0) type FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id AND Tarih IS NOT NULL ORDER BY Tarih DESC,ID DESC");
		foreach (var row in events) { row["source"] = "Cari hareketi"; row["title"] = CustomerLifecycleNames.Name(Convert.ToInt32(row["type"])); }
		// Cheques and notes (500 newest each, by due date) and orders (200 newest, by order date)
		// join the same timeline with debit fixed at 0 and their amount shown as credit. The tuple
		// fields are table, source label, title, row cap, date column, customer column, amount
		// column, and a pair of number and id columns.
		foreach (var source in new[] { ("Cekler", "Çek", "Alınan Çekin Vadesi Geldi", 500, "Vade", "VerenCariId", "Tutar", ("SeriNo", "Id")), ("Senetler", "Senet", "Alınan Senedin Vadesi Geldi", 500, "Vade", "VerenCariId", "Tutar", ("SeriNo", "Id")), ("Siparisler", "Sipariş", "Sipariş Verildi", 200, "Tarih", "CariId", "GenelToplam", ("BelgeNo", "SiparisId")) })
		{ var r = await Query($"SELECT TOP({source.Item4}) {source.Item8.Item2} id,{source.Item5} date,Aciklama description,CAST(0 AS decimal(28,8)) debit,COALESCE({source.Item7},0) credit,{source.Item8.Item1} number FROM dbo.{source.Item1} WHERE SirketKodu=@company AND {source.Item6}=@id AND {source.Item5} IS NOT NULL ORDER BY {source.Item5} DESC,{source.Item8.Item2} DESC"); foreach (var x in r) { x["source"] = source.Item2; x["title"] = source.Item3; } events.AddRange(r); }
		var turnover = new List<object>();
		foreach (string p in new[] { "year", "month" })
		{
			using var c = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
			c.Parameters.AddWithValue("@company", company);
			c.Parameters.AddWithValue("@id", id);
			// The year window starts on January 1 and the month window on the first of the current
			// month, and @end is the current month's last day.
			c.Parameters.AddWithValue("@start", p == "year" ? new DateTime(today.Year, 1, 1) : new DateTime(today.Year, today.Month, 1));
			c.Parameters.AddWithValue("@end", new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)));
			string c0 = MaterialService.Scope(c, access, "CAR");
			if (!access.Unrestricted)
			{
				// Each hidden customer type gets its own parameter and removes that type from the
				// ranking.
				for (int t = 0; t < access.HiddenTypes.Count; t++) { c.Parameters.AddWithValue("@type" + t, (object)access.HiddenTypes[t]); c0 += " AND CAR.Turu<>@type" + t; }
			}
			// Only the month query bounds the end date. All customers in scope are ranked by the
			// net amount of document types 7 to 9, with ties broken by account id.
			c.CommandText = "SELECT B.CariHesapId,SUM(COALESCE(B.Net,0)) amount FROM dbo.BelgeDetaylari B JOIN dbo.Cariler CAR ON CAR.CariId=B.CariHesapId AND CAR.SirketKodu=B.SirketKodu WHERE B.SirketKodu=@company AND (" + c0 + ") AND B.Turu>=7 AND B.Turu<=9 AND B.GirisCikisKodu<>0 AND B.Tarih>=@start " + (p == "month" ? "AND B.Tarih<=@end " : "") + "GROUP BY B.CariHesapId ORDER BY amount DESC,B.CariHesapId";
			using var reader = await c.ExecuteReaderAsync(ct);
			int rank = 0, found = 0; decimal value = 0;
			// The reader runs to the end to count ranks: if this customer is the third row, rank
			// is 3 with that row's amount, and if it is absent, rank and amount stay 0.
			while (await reader.ReadAsync(ct)) { rank++; if (!reader.IsDBNull(0) && Convert.ToInt32(reader[0]) == id) { found = rank; value = Convert.ToDecimal(reader[1]); } }
			turnover.Add(new { period = p, amount = value, rank = found });
		}
		await tx.CommitAsync(ct);
		// Balance is debit minus credit, as in the customer list: debit 1200 and credit 500 give
		// 700. The timeline is re-sorted oldest first by date, source, then id.
		return new { customer = customer, readOnly = true, asOf = today, totals = totals, balance = Convert.ToDecimal(totals["debit"]) - Convert.ToDecimal(totals["credit"]), averageSettlementDays = average, expectedPayment = average > 0 ? today.AddDays((double)average) : (DateTime?)null, risk = risk, turnover = turnover, timeline = events.OrderBy(r => Convert.ToDateTime(r["date"])).ThenBy(r => Convert.ToString(r["source"])).ThenBy(r => Convert.ToInt32(r["id"])) };

		// Every query shares the same connection, transaction, timeout and token, and binds
		// @company, @id and @today.
		Task<List<Dictionary<string, object?>>> Query(string sql) => SqlRowReader.Read(connection, tx, sql, timeout, ct, ("@company", company), ("@id", id), ("@today", today));
	}
}
