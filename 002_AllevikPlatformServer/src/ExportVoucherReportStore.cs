using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The export voucher prints (22-2-1): proforma invoice (type 1), commercial invoice of the main
/// order (2) or of every packed order (4), and packing list (3). One row per order line of the
/// export voucher (dbo.DisTicaretIhracatFisleri), carrying the voucher and customer fields; the
/// columns of each print are those the export report configuration lists under its table name
/// ({"ProformaInvoice":[{"name":..,"type":..}],...}).
/// </summary>
internal sealed class ExportVoucherReportStore(SqlConnection connection, string company, int timeout, string configuration)
{
    internal static string Name(int type) => type switch { 1 => "ProformaInvoice", 2 or 4 => "CommercialInvoice", 3 => "PackingDetails", _ => throw new ArgumentException("İhracat baskı türü geçersiz.") };

    /// <summary>
    /// verify sees the voucher row (its department, the customer's authority code and type) before
    /// any line is read; with limited access an order of another department denies the print.
    /// </summary>
    internal async Task<ReportDataTable> Read(int id, int type, bool unrestricted, string[] departments, Action<Dictionary<string, object?>> verify, CancellationToken ct)
    {
        var name = Name(type);
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(configuration, ct));
        var columns = document.RootElement.GetProperty(name).EnumerateArray().Select(c => new ReportDataColumn(c.GetProperty("name").GetString()!, c.GetProperty("type").GetString()!)).ToArray();
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var header = (await SqlRowReader.Read(connection, tx, """
SELECT x.*,c.Kodu CariKodu,c.Adi CariAdi,c.Adres CariAdres,c.Il CariIl,c.Ulke CariUlke,c.VergiNo CariVergiNo,c.YetkiKodu,c.Turu
FROM dbo.DisTicaretIhracatFisleri x LEFT JOIN dbo.Cariler c ON c.CariId=x.CariId AND c.SirketKodu=x.SirketKodu
WHERE x.Id=@id AND x.SirketKodu=@company
""", timeout, ct, ("@id", id), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        verify(header);
        // The main order is the voucher's first order; "all packed" takes every order of the voucher.
        var lines = await SqlRowReader.Read(connection, tx, $"""
SELECT s.SiparisId,s.No SiparisNo,s.BolumKodu SiparisBolumKodu,d.ID DetayId,d.Miktar,d.Brm,d.BrmFiyati,d.Net,d.DovizTutar,d.BrmSira,d.BrmCarpani,
  m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.GtipNo,m.Brm1Hacim,m.Brm1BrutKg,m.Brm1NetKg
FROM dbo.Siparisler s JOIN dbo.SiparisDetaylari d ON d.SiparisId=s.SiparisId AND d.SirketKodu=s.SirketKodu
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
WHERE s.SirketKodu=@company AND s.IhracatId=@id {(type == 2 ? "AND s.SiparisId=(SELECT MIN(o.SiparisId) FROM dbo.Siparisler o WHERE o.SirketKodu=@company AND o.IhracatId=@id)" : "")}
ORDER BY s.SiparisId,d.ID
""", timeout, ct, ("@id", id), ("@company", company));
        await tx.CommitAsync(ct);
        if (!unrestricted && lines.Any(l => Convert.ToString(l["SiparisBolumKodu"]) is { Length: > 0 } d && !departments.Contains(d))) throw new ErpAccessDeniedException();
        var rows = lines.Select(l => columns.ToDictionary(c => c.Name, c => l.TryGetValue(c.Name, out var v) ? v : header.GetValueOrDefault(c.Name))).ToList();
        return new(name, columns, rows);
    }
}
