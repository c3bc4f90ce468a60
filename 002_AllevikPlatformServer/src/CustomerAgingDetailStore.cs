/*
 * Builds the aging detail report. Read sets up one SqlCommand whose parameters are reused for all
 * its queries. It first selects the visible cards: the one customer, or, when the menu gives a tax
 * number, every card whose tax or identity number matches. For each card it reads the balance and
 * the open debit movements, and CustomerAgingDetailRules.Calculate turns these into report lines.
 * Each line is flattened with its card's fields into an item, and the open amounts add up to the
 * total. The rate is a monthly percentage applied per late day over a 30-day month.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Sort is "date" or "due"; Automatic closes open debit beyond the balance; Hidden also lists
/// hidden documents; Status filters the card (all, active, inactive); Groups the card groups.
/// </summary>
internal sealed record CustomerAgingDetailFilter(int CustomerId, bool Automatic, string Sort, bool Hidden, string Status, int ProjectId, int SalespersonId, string[]? Groups);

/// <summary>
/// The open debit movements of one customer, or of every card sharing the tax number the menu
/// filter names (group company detail), with the running open amount and the valor on the
/// caller's connection and transaction.
/// </summary>
internal sealed class CustomerAgingDetailStore(SqlConnection connection, SqlTransaction tx, string company, int timeout)
{
    internal async Task<object> Read(CustomerAgingDetailFilter f, CustomerAccess access, decimal rate, CancellationToken ct, CustomerMenuReportFilter? menu)
    {
        // One command carries every parameter, and later queries only change CommandText and @id,
        // so the parameters added by CardScope, DepartmentScope and the group filter stay bound
        // for all of them.
        await using SqlCommand q = new() { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        // An empty @tax puts the card query into single-customer mode.
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@id", f.CustomerId); q.Parameters.AddWithValue("@tax", menu?.TaxId?.Trim() ?? "");
        q.Parameters.AddWithValue("@project", f.ProjectId); q.Parameters.AddWithValue("@person", f.SalespersonId);
        // CardScope adds its parameters to q and returns the condition that is placed in the card
        // query.
        var scope = CustomerOpenAccountsStore.CardScope(q, access);
        var status = f.Status == "active" ? " AND CAR.Aktif=1" : f.Status == "inactive" ? " AND CAR.Aktif=0" : "";
        // Group codes travel as one XML parameter that is shredded with nodes('/l/v'), so any
        // number of groups needs just one parameter.
        if (f.Groups is { Length: > 0 }) { q.Parameters.Add("@groups", System.Data.SqlDbType.Xml).Value = SqlXmlList.Serialize(f.Groups).Xml; status += " AND CAR.GrupKodu IN(SELECT x.v.value('.','nvarchar(4000)') FROM @groups.nodes('/l/v') x(v))"; }
        // A menu visibility of normal, hidden or all overrides the Hidden flag. Otherwise Hidden
        // false leaves out documents with GizliBelge=1, and a null flag counts as not hidden.
        var visible = menu?.Visibility switch { "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)", "hidden" => " AND h.GizliBelge=1", "all" => "", _ => f.Hidden ? "" : " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)" };
        // Unrestricted users pass null, which gives no department limit.
        string dept = CustomerFinancialReader.DepartmentScope(q, access.Unrestricted ? null : access.Departments);
        // With a tax number the cards sharing it are read together; otherwise the one customer.
        q.CommandText = $"SELECT CAR.CariId,CAR.Kodu,CAR.Adi,CAR.GrupKodu,(SELECT MAX(g.Adi) FROM dbo.CariGruplari g WHERE g.SirketKodu=CAR.SirketKodu AND g.GrupKodu=CAR.GrupKodu) GrupAdi\r\nFROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND ({scope}){status}\r\n AND (CASE WHEN @tax=N'' THEN CASE WHEN CAR.CariId=@id THEN 1 ELSE 0 END WHEN CAR.VergiNo=@tax OR CAR.TckNo=@tax THEN 1 ELSE 0 END)=1 ORDER BY CAR.Kodu,CAR.CariId;";
        var cards = new List<Dictionary<string, object?>>();
        await using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct)) { var r = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) r[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); cards.Add(r); }
        // The customer asked for must be visible; a card outside the scope reads as missing.
        if (menu is null or { TaxId: "" } && cards.Count != 1) throw new ErpAccessDeniedException();
        // Today is read once, so every late-day count and asOf agree.
        var today = DateTime.Today; var items = new List<object>(); decimal totalOpen = 0;
        foreach (var card in cards)
        {
            q.Parameters["@id"].Value = card["CariId"];
            // The balance covers all visible movements with a nonzero entry code, debits and
            // credits alike, with no project or salesperson filter, unlike the movement query
            // below.
            q.CommandText = $"SELECT COALESCE(SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)),0) FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@id AND h.GirisCikisKodu<>0{visible} {dept}";
            var balance = Convert.ToDecimal(await q.ExecuteScalarAsync(ct));
            // TOP(20001) reads one row past the limit so the check below can tell an overflow from
            // exactly 20000 rows.
            q.CommandText = $"SELECT TOP(20001) h.ID,h.Tarih,h.Vade,h.Turu,COALESCE(h.No,N'') No,COALESCE(h.Aciklama,N'') Aciklama,COALESCE(d.[MerkezBankasıKodu],N'TRY') Doviz,COALESCE(h.Borc,0) Borc,COALESCE(h.AcikTutar,0) AcikTutar,COALESCE(h.DovizTutar,0) DovizTutar,j.Adi ProjeAdi\r\nFROM dbo.CariHareketleri h LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru LEFT JOIN dbo.ProjeKodlari j ON j.Id=h.ProjeId AND j.SirketKodu=h.SirketKodu\r\nWHERE h.SirketKodu=@company AND h.CariId=@id AND h.GirisCikisKodu<>0 AND h.Borc>0 AND h.AcikTutar>0{visible} {dept}\r\n AND (@project=0 OR h.ProjeId=@project) AND (@person=0 OR h.PlasiyerId=@person) ORDER BY h.Tarih,h.ID";
            var movements = new List<(AgingDetailMovement Movement, string? Project)>();
            await using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
            {
                DateTime? date = reader["Tarih"] as DateTime?, due = reader["Vade"] as DateTime?;
                decimal amount = (decimal)reader["Borc"], open = (decimal)reader["AcikTutar"], foreign = (decimal)reader["DovizTutar"];
                // The valor is the monthly rate on the open part for the days past due: 1000 open, 3 % a month, 15 days late give 15.
                var late = Math.Max(0, (today - (due ?? date ?? today).Date).Days);
                // Late days count from the due date, or else from the movement date, and a future
                // date gives 0. The open foreign amount scales the foreign amount by the open
                // share: 500 foreign on a 1000 debit with 400 open gives 200, and a zero debit
                // gives 0.
                movements.Add((new(Convert.ToInt32(reader["ID"]), date, due, CustomerAgingDetailRules.TypeName(Convert.ToInt32(reader["Turu"])), (string)reader["No"], (string)reader["Aciklama"], (string)reader["Doviz"],
                    amount, open, foreign, amount == 0 ? 0 : foreign * open / amount, Math.Round(open * rate / 100m / 30m * late, 2)), reader["ProjeAdi"] as string));
            }
            // Past the limit the whole report is refused rather than cut short.
            if (movements.Count > 20000) throw new CardRuleException("Yaşlandırma detayı 20.000 hareket sınırını aşıyor; kısmi rapor oluşturulmadı.", 409, null);
            // Calculate gets the card's balance, the sum of its open amounts, the shared today
            // value, and the Automatic and Sort choices unchanged.
            var lines = CustomerAgingDetailRules.Calculate(movements.Select(m => m.Movement).ToList(), balance, movements.Sum(m => m.Movement.OpenAmount), today, f.Automatic, f.Sort);
            foreach (var l in lines)
            {
                totalOpen += l.OpenAmount;
                // The project name is found by movement id in the list read above for this card.
                items.Add(new { customerCode = card["Kodu"] as string, customerName = card["Adi"] as string, date = l.Date, number = l.Number, description = l.Description, type = l.Type, amount = l.Amount, openAmount = l.OpenAmount,
                    foreignAmount = l.ForeignAmount, currency = l.Currency, openForeignAmount = l.OpenForeignAmount, due = l.Due, termDays = (decimal)l.TermDays, differenceDays = (decimal)l.DifferenceDays, runningOpen = l.RunningOpen, valor = l.Valor,
                    project = movements.First(m => m.Movement.Id == l.Id).Project, groupCode = card["GrupKodu"] as string, groupName = card["GrupAdi"] as string, customerId = Convert.ToInt32(card["CariId"]), id = l.Id });
            }
        }
        // totalOpen adds up the open amounts of every card's lines.
        return new { items, totalOpen, rate, asOf = DateOnly.FromDateTime(today) };
    }
}
