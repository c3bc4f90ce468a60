/*
 * Reads one customer's statement movements as CustomerStatementMovement records, on the caller's
 * connection and, when given, inside its transaction. Rows must have a date before the day after
 * To, a non-zero GirisCikisKodu, and must match the visibility and department filters. The read is
 * capped at one row more than the limit so an overflow can be detected.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The customer's statement movements up to the filter's end, in the filter's visibility and
/// departments (the caller's when the filter names none); with opening set the movements before
/// From are read too, for the balance brought forward.
/// </summary>
internal static class SqlCustomerStatementReader
{
    internal static async Task<List<CustomerStatementMovement>> Read(SqlConnection connection, string company, CustomerStatementFilter f, IReadOnlyList<string>? departments,
        bool actual, int timeout, CancellationToken ct, bool opening, SqlTransaction? tx)
    {
        await using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@id", f.CustomerId);
        // @end is the day after To at midnight, so Tarih < @end covers all of To. With opening
        // set, the From test is dropped and @from is not used.
        q.Parameters.AddWithValue("@from", f.From.ToDateTime(TimeOnly.MinValue)); q.Parameters.AddWithValue("@end", f.To.AddDays(1).ToDateTime(TimeOnly.MinValue));
        // With "normal", a null GizliBelge counts as visible. With "hidden", only GizliBelge=1
        // matches unless actual is set, in which case null rows also match. Any other value adds
        // no test.
        var visible = f.Visibility switch { "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)", "hidden" when !actual => " AND h.GizliBelge=1", "hidden" => " AND (h.GizliBelge=1 OR h.GizliBelge IS NULL)", _ => "" };
        // The filter's departments take precedence when non-empty; otherwise the caller's list is
        // used.
        var dept = CustomerFinancialReader.DepartmentScope(q, f.Departments is { Length: > 0 } ? f.Departments : departments?.ToArray());
        // TOP(250001) reads one row past the limit to detect overflow without counting. COALESCE
        // guarantees that the decimal and string casts below never receive DBNull.
        q.CommandText = "SELECT TOP(250001) h.ID,h.Tarih,COALESCE(CONVERT(nvarchar(100),h.No),N'') No,COALESCE(h.Turu,0) Turu,COALESCE(h.Aciklama,N'') Aciklama,COALESCE(h.Borc,0) Borc,COALESCE(h.Alacak,0) Alacak,\r\n" +
            "COALESCE(d.[MerkezBankasıKodu],N'TRY') Doviz,COALESCE(h.DovizTutar,0) DovizTutar,COALESCE(h.RaporlamaDovizTutar,0) RaporTutar\r\n" +
            "FROM dbo.CariHareketleri h LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru\r\n" +
            $"WHERE h.SirketKodu=@company AND h.CariId=@id AND h.GirisCikisKodu<>0 AND h.Tarih IS NOT NULL AND h.Tarih<@end{(opening ? "" : " AND h.Tarih>=@from")}{visible} {dept}\r\nORDER BY h.Tarih,h.ID";
        var rows = new List<CustomerStatementMovement>();
        await using (var reader = await q.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                decimal debit = (decimal)reader["Borc"], credit = (decimal)reader["Alacak"], currency = (decimal)reader["DovizTutar"], report = (decimal)reader["RaporTutar"];
                // The foreign and report amounts stand on the side the local amount stands.
                rows.Add(new(Convert.ToInt32(reader["ID"]), (DateTime)reader["Tarih"], (string)reader["No"], CustomerInspectionRules.MovementName(Convert.ToInt32(reader["Turu"])), (string)reader["Aciklama"],
                    debit, credit, (string)reader["Doviz"], debit > 0 ? currency : 0, debit > 0 ? 0 : currency, debit > 0 ? report : 0, debit > 0 ? 0 : report));
            }
        // Exceeding the limit refuses the whole statement with a 409 instead of returning a
        // truncated one.
        if (rows.Count > 250000) throw new CardRuleException("Ekstre 250.000 hareket sınırını aşıyor; kısmi ekstre üretilmedi.", 409, null);
        return rows;
    }
}
