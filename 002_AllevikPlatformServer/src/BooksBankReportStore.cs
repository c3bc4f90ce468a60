using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The journal (Yevmiye, 11-3) and general ledger (Kebir, 11-4) books and the bank account
/// statement (7-1). Hidden documents follow the print visibility: "all", "normal" (never hidden)
/// or "hidden" (hidden only, or unmarked ones when the company keeps actual documents); without
/// the hidden right no hidden row is read.
/// </summary>
internal sealed class BooksBankReportStore(SqlConnection connection, string company, CustomerAccess access, int timeout, bool canHidden, bool actual)
{
    internal static readonly ReportDataColumn[] BankColumns = [new("HesapKodu", "string"), new("HesapAdi", "string"), new("HesapNo", "string"), new("Iban", "string"),
        new("DovizTuru", "string"), new("Unvan", "string"), new("Tarih", "dateTime"), new("No", "string"), new("Aciklama", "string"), new("Borc", "decimal"),
        new("Alacak", "decimal"), new("DovizTutar", "decimal"), new("Bakiye", "decimal"), new("Rapor Filtresi", "string")];

    private const string Visibility = "(@canHidden=1 OR ISNULL({0}.GizliBelge,0)=0) AND (@visibility=N'all' OR @visibility=N'normal' AND ISNULL({0}.GizliBelge,0)=0 OR @visibility=N'hidden' AND ({0}.GizliBelge=1 OR @actual=1 AND {0}.GizliBelge IS NULL))";

    private static decimal N(Dictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0);

    /// <summary>
    /// Bank accounts whose department is open to the user, by code.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Accounts(CancellationToken ct) => await SqlRowReader.Read(connection, null, """
SELECT b.ID id,b.HesapKodu code,b.HesapAdi title,b.HesapNo,b.Iban,COALESCE(d.[MerkezBankasıKodu],N'') DovizTuru
FROM dbo.BankaHesaplari b LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=b.DovizTuru
WHERE b.SirketKodu=@company AND (@unrestricted=1 OR ISNULL(b.BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments)))
ORDER BY b.HesapKodu,b.ID
""", timeout, ct, ("@company", company), ("@unrestricted", access.Unrestricted), ("@departments", JsonSerializer.Serialize(access.Departments)));

    /// <summary>
    /// The statement of one account: an opening line with the balance before From, then each
    /// movement of the range with the running balance. An account outside the user's scope is
    /// denied.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Bank(ReportPrintFilter f, string title, string strong, CancellationToken ct)
    {
        var account = (await Accounts(ct)).SingleOrDefault(r => Convert.ToInt32(r["id"]) == f.DocumentId) ?? throw new ErpAccessDeniedException();
        var from = f.From!.Value.ToDateTime(TimeOnly.MinValue); var next = f.To!.Value.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var rows = await SqlRowReader.Read(connection, null, $"""
SELECT h.Tarih,h.No,h.Aciklama,h.Borc,h.Alacak,h.DovizTutar FROM dbo.BankaHareketleri h
WHERE h.SirketKodu=@company AND h.BankaId=@id AND h.Tarih<@next AND {string.Format(Visibility, "h")}
ORDER BY h.Tarih,h.ID
""", timeout, ct, ("@company", company), ("@id", f.DocumentId), ("@next", next), ("@canHidden", canHidden), ("@visibility", f.Visibility), ("@actual", actual));
        var opening = rows.Where(r => Convert.ToDateTime(r["Tarih"]) < from).Sum(r => N(r, "Borc") - N(r, "Alacak"));
        var filter = $"{f.From:dd.MM.yyyy} - {f.To:dd.MM.yyyy}";
        Dictionary<string, object?> Line() => new() { ["HesapKodu"] = account["code"], ["HesapAdi"] = account["title"], ["HesapNo"] = account["HesapNo"], ["Iban"] = account["Iban"], ["DovizTuru"] = account["DovizTuru"], ["Unvan"] = string.IsNullOrWhiteSpace(strong) ? title : strong, ["Rapor Filtresi"] = filter };
        var open = Line(); open["Tarih"] = from; open["Aciklama"] = "Devir"; open["Borc"] = opening > 0 ? opening : 0m; open["Alacak"] = opening < 0 ? -opening : 0m; open["Bakiye"] = opening;
        var result = new List<Dictionary<string, object?>> { open }; var balance = opening;
        foreach (var r in rows.Where(r => Convert.ToDateTime(r["Tarih"]) >= from))
        {
            balance += N(r, "Borc") - N(r, "Alacak");
            var line = Line(); line["Tarih"] = r["Tarih"]; line["No"] = r["No"]; line["Aciklama"] = r["Aciklama"]; line["Borc"] = N(r, "Borc"); line["Alacak"] = N(r, "Alacak"); line["DovizTutar"] = r["DovizTutar"]; line["Bakiye"] = balance;
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// The posted accounting lines of the range (vouchers of type 90 and up are closing records
    /// and stay out), limited to the user's departments on the line and its voucher. The journal
    /// runs in voucher order; the ledger runs per account with its running balance.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Books(ReportPrintFilter f, CancellationToken ct)
    {
        var ledger = f.Type == 4;
        var rows = await SqlRowReader.Read(connection, null, $"""
SELECT f.YevmiyeNo,f.No FisNo,d.Tarih,p.Kod HesapKodu,p.Adi HesapAdi,d.Aciklama,ISNULL(d.Borc,0) Borc,ISNULL(d.Alacak,0) Alacak
FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu
LEFT JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@next AND d.Turu<90 AND {string.Format(Visibility, "d")}
  AND (@unrestricted=1 OR ISNULL(d.BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments)) AND ISNULL(f.BolumKodu,N'') IN(SELECT [value] FROM OPENJSON(@departments)))
ORDER BY {(ledger ? "p.Kod,d.Tarih,d.Id" : "f.YevmiyeNo,d.Tarih,d.FisId,d.Id")}
""", timeout, ct, ("@company", company), ("@from", f.From!.Value.ToDateTime(TimeOnly.MinValue)), ("@next", f.To!.Value.AddDays(1).ToDateTime(TimeOnly.MinValue)),
            ("@canHidden", canHidden), ("@visibility", f.Visibility), ("@actual", actual), ("@unrestricted", access.Unrestricted), ("@departments", JsonSerializer.Serialize(access.Departments)));
        if (!ledger) return rows;
        string? code = null; decimal balance = 0;
        foreach (var r in rows)
        {
            if (!Equals(r["HesapKodu"], code)) { code = Convert.ToString(r["HesapKodu"]); balance = 0; }
            balance += N(r, "Borc") - N(r, "Alacak"); r["Bakiye"] = balance;
        }
        return rows;
    }
}
