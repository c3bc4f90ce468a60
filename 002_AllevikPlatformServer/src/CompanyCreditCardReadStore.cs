using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads a company credit card's instalments (dbo.KrediKartHarcamaDetay) for the total statement
/// (Kredi Kartı Toplam Ekstre): the card must be inside the user's authority codes, and its
/// spendings follow the print visibility and the hidden-document right.
/// </summary>
internal sealed class CompanyCreditCardReadStore(SqlConnection connection, BankContext context, int timeout, bool canHidden)
{
    internal static readonly ReportDataColumn[] StatementColumns = [new("Unvan", "string"), new("KartAdi", "string"), new("KartSon4No", "string"),
        new("HarcamaTarihi", "dateTime"), new("Vade", "dateTime"), new("Aciklama", "string"), new("TaksitNo", "int"), new("Tutar", "decimal"),
        new("OdenenTutar", "decimal"), new("KalanTutar", "decimal"), new("Odendi", "boolean"), new("ToplamTutar", "decimal"), new("Rapor Filtresi", "string")];

    /// <summary>
    /// The instalments of one card falling due in the range, in due order, each with the card
    /// total of the range. A card missing or outside the user's codes is denied.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> TotalStatement(int card, DateTime from, DateTime to, string visibility, bool actual,
        string title, string strong, CancellationToken ct)
    {
        var access = context.Access;
        var cards = await SqlRowReader.Read(connection, null, """
SELECT k.KartAdi,k.KartSon4No FROM dbo.KrediKartlari k
WHERE k.Id=@card AND k.SirketKodu=@company AND (@unrestricted=1 OR ISNULL(k.YetkiKodu,N'')=N'' OR k.YetkiKodu IN(SELECT [value] FROM OPENJSON(@codes)))
""", timeout, ct, ("@card", card), ("@company", context.Company), ("@unrestricted", access.Unrestricted), ("@codes", JsonSerializer.Serialize(access.Codes)));
        if (cards.Count != 1) throw new ErpAccessDeniedException();
        var rows = await SqlRowReader.Read(connection, null, """
SELECT h.Tarih HarcamaTarihi,d.Vade,COALESCE(d.Aciklama,h.Aciklama) Aciklama,d.TaksitNo,ISNULL(d.Tutar,0) Tutar,ISNULL(d.OdenenTutar,0) OdenenTutar,ISNULL(d.Odendi,0) Odendi
FROM dbo.KrediKartHarcamaDetay d JOIN dbo.KrediKartHarcama h ON h.HarcamaId=d.HarcamaId AND h.SirketKodu=@company
WHERE d.KrediKartId=@card AND d.Vade>=@from AND d.Vade<@next
  AND (@canHidden=1 OR ISNULL(h.GizliBelge,0)=0)
  AND (@visibility=N'all' OR @visibility=N'normal' AND ISNULL(h.GizliBelge,0)=0 OR @visibility=N'hidden' AND (h.GizliBelge=1 OR @actual=1 AND h.GizliBelge IS NULL))
ORDER BY d.Vade,d.ID
""", timeout, ct, ("@card", card), ("@company", context.Company), ("@from", from.Date), ("@next", to.Date.AddDays(1)), ("@canHidden", canHidden), ("@visibility", visibility), ("@actual", actual));
        var total = rows.Sum(r => Convert.ToDecimal(r["Tutar"]));
        foreach (var r in rows)
        {
            r["Unvan"] = string.IsNullOrWhiteSpace(strong) ? title : strong; r["KartAdi"] = cards[0]["KartAdi"]; r["KartSon4No"] = cards[0]["KartSon4No"];
            r["KalanTutar"] = Convert.ToDecimal(r["Tutar"]) - Convert.ToDecimal(r["OdenenTutar"]); r["ToplamTutar"] = total;
            r["Rapor Filtresi"] = $"Vade : {from:dd.MM.yyyy} - {to:dd.MM.yyyy}";
        }
        return rows;
    }
}
