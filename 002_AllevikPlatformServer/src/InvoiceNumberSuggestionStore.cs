/*
 * Finds the latest document under a three-character number prefix, either among e-invoices in
 * Belgeler or among e-dispatch slips in MalzemeFisleri. Both public methods share ReadSeries and
 * differ only in which query it runs.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed record InvoiceSeriesLast(int Id, string Number, DateTime? Date, int Type);

internal static class InvoiceNumberSuggestionStore
{
    internal static async Task<InvoiceSeriesLast?> Read(SqlConnection c, string company, string serial, int timeout, CancellationToken ct)
        => await ReadSeries(c, company, serial, timeout, ct, false);

    internal static Task<InvoiceSeriesLast?> ReadDispatch(SqlConnection c, string company, string serial, int timeout, CancellationToken ct)
        => ReadSeries(c, company, serial, timeout, ct, true);

    private static async Task<InvoiceSeriesLast?> ReadSeries(SqlConnection c, string company, string serial, int timeout, CancellationToken ct, bool dispatch)
    {
        // ORDER BY No DESC picks the highest number as text, so for example ABC10 sorts below
        // ABC9.
        const string Invoice = """
            SELECT TOP(1) BelgeId,No,Tarih,Turu FROM dbo.Belgeler
            WHERE SirketKodu=@company AND Turu IN(6,7,8,9)
              AND (Efatura=1 OR Earsivfatura=1) AND LEFT(No,3)=@serial
            ORDER BY No DESC
            """;
        const string Dispatch = """
            SELECT TOP(1) Id,No,Tarih,Turu FROM dbo.MalzemeFisleri
            WHERE SirketKodu=@company AND Turu IN(15,16,17,18,19,20)
              AND Eirsaliye=1 AND LEFT(No,3)=@serial
            ORDER BY No DESC
            """;
        using var q = new SqlCommand(dispatch ? Dispatch : Invoice, c) { CommandTimeout = timeout };
        q.Parameters.Add("@company", SqlDbType.NVarChar, 100).Value = company;
        // The parameter is declared three characters wide to match LEFT(No,3).
        q.Parameters.Add("@serial", SqlDbType.NVarChar, 3).Value = serial;
        using var reader = await q.ExecuteReaderAsync(ct);
        // No matching document yields null rather than an empty record.
        if (!await reader.ReadAsync(ct)) return null;
        // Turu is read through Convert.ToInt32, so the column's numeric type is turned into an
        // int.
        return new InvoiceSeriesLast(
            reader.GetInt32(0), reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetDateTime(2),
            Convert.ToInt32(reader.GetValue(3)));
    }
}
