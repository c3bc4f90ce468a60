/*
 * Builds a one-date balance sheet report. The user's customer access and hidden-document right
 * come from the identity service and the system database. The company database is then queried
 * with filters built from that access: once for the per-customer movement balances, and once each
 * for cheques and for notes, grouped by card type. Split turns the customer balances into an asset
 * total and a liability total. The result is six rows, two for each group, each with one side
 * filled and the other zero.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Application.PreAccounting;

namespace Allevik.Platform.Server;

/// <summary>
/// The pre-accounting balance sheet (module 11, type 12) on one date: customers owing the company
/// and portfolio cheques and notes as assets; customers owed and unpaid own cheques and notes as
/// liabilities.
/// </summary>
internal sealed class PreAccountingBalanceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, WebPreferencesStore preferences)
{
    /// <summary>
    /// Aktif and Pasif hold the two sides of the sheet; in each row at most one side is non-zero.
    /// </summary>
    internal static readonly ReportDataColumn[] Columns = [new("Grup", "string"), new("Kalem", "string"), new("Aktif", "decimal"), new("Pasif", "decimal")];

    /// <summary>The access under the program and whether the user may include hidden documents (admins always).</summary>
    internal async Task<(CustomerAccess Access, bool Hidden)> Access(CancellationToken ct, string program)
    {
        // Unlike the personnel screens, demo mode here is refused as an access failure (403-style)
        // rather than a 409.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        var (user, access) = await identities.ReadAccessAsync(menu, program, ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single expects exactly one user row for the id; the hidden right is true only when the
        // flag reads as boolean true.
        var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        return (access, user.Admin || flags.GetValueOrDefault("GizliBelgeKullanimi") is true);
    }

    /// <summary>Debit balances add to the assets, credit balances (as positive amounts) to the liabilities.</summary>
    internal static (decimal Assets, decimal Liabilities) Split(IEnumerable<decimal> balances)
    {
        decimal assets = 0m, liabilities = 0m;
        // Example: balances 120, -50 and 0 give assets 120 and liabilities 50. Zero takes the else
        // branch and subtracting it changes nothing.
        foreach (var balance in balances) if (balance > 0m) assets += balance; else liabilities -= balance;
        return (assets, liabilities);
    }

    internal async Task<ReportDataSnapshot> Print(BalanceRequest request, CancellationToken ct)
    {
        // The year must be between 1753 and 9998 and Hidden between 0 and 2; checking this first
        // keeps the next-day bound below within SQL Server datetime range.
        if (request.Date.Year is < 1753 or > 9998 || request.Hidden is < 0 or > 2) throw new ArgumentException("Ön muhasebe bilanço tarihi veya gizli belge seçimi geçersiz.");
        var (access, hidden) = await Access(ct, "4-3-32");
        // Hidden choice 2 includes hidden documents and needs the hidden right.
        if (request.Hidden == 2 && !hidden) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The scope builds the access filters from the customer access, and each Where call
        // returns the condition text for one table under the alias its query uses.
        var scope = new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows);
        string customers = await scope.Where("Cariler", "c", ct), cheques = await scope.Where("Cekler", "k", ct), notes = await scope.Where("Senetler", "k", ct);
        // These list declarations are put in front of every query, and the same args are sent with
        // each, so the XML parameters are always present.
        var lists = SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types");
        (string, object?)[] args = [("@company", menu.SirketNo), ("@until", request.Date.AddDays(1).ToDateTime(TimeOnly.MinValue)), ("@hidden", request.Hidden == 2),
            ("@codes", SqlXmlList.Serialize(access.Codes)), ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes))];
        // One balance per customer, debit minus credit, with nulls counted as zero. The movement
        // date must be before @until, the midnight that starts the day after the chosen date, so
        // the whole chosen day is included.
        var balances = await SqlRowReader.Read(c, null, lists + $"""
SELECT SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)) Bakiye FROM dbo.Cariler c JOIN dbo.CariHareketleri h ON h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu
WHERE {customers} AND h.Tarih<@until GROUP BY c.CariId
""", settings.CommandTimeoutSeconds, ct, args);
        // A null sum becomes zero, which Split counts on the liability side but which adds nothing
        // to it.
        var (receivable, payable) = Split(balances.Select(b => Convert.ToDecimal(b["Bakiye"] ?? 0m)));
        // Card type 1 is the customers' (portfolio, pledged or at the bank for collection), type 2
        // the company's own until paid or returned.
        string Cards(string table, string where) => $"""
SELECT k.Tur,SUM(ISNULL(k.Tutar,0)) Tutar FROM dbo.{table} k
WHERE {where} AND (@hidden=1 OR ISNULL(k.GizliBelge,0)=0) AND (k.Tur=1 AND k.Durumu IN(0,2,3) OR k.Tur=2 AND k.Durumu NOT IN(8,9))
GROUP BY k.Tur
""";
        // The customer group gives two rows, debtors as assets and creditors as liabilities, each
        // with the other side set to zero.
        var rows = new List<Dictionary<string, object?>>
        {
            new() { ["Grup"] = "Cari Hesaplar", ["Kalem"] = "Borçlu cariler", ["Aktif"] = receivable, ["Pasif"] = 0m },
            new() { ["Grup"] = "Cari Hesaplar", ["Kalem"] = "Alacaklı cariler", ["Aktif"] = 0m, ["Pasif"] = payable }
        };
        foreach (var (table, where, title, customer, company) in new[] { ("Cekler", cheques, "Çekler", "Müşteri çekleri", "Borç çekleri"), ("Senetler", notes, "Senetler", "Müşteri senetleri", "Borç senetleri") })
        {
            // Totals are keyed by card type. A type with no matching cards is missing from the
            // dictionary and reads as zero through GetValueOrDefault.
            var totals = (await SqlRowReader.Read(c, null, lists + Cards(table, where), settings.CommandTimeoutSeconds, ct, args)).ToDictionary(r => Convert.ToInt32(r["Tur"]), r => Convert.ToDecimal(r["Tutar"] ?? 0m));
            // Type 1 (customer cards) goes to assets, and type 2 (the company's own) goes to
            // liabilities on the next row.
            rows.Add(new() { ["Grup"] = title, ["Kalem"] = customer, ["Aktif"] = totals.GetValueOrDefault(1), ["Pasif"] = 0m });
            rows.Add(new() { ["Grup"] = title, ["Kalem"] = company, ["Aktif"] = 0m, ["Pasif"] = totals.GetValueOrDefault(2) });
        }
        // The six rows go out as a single table, ordered: customer rows first, then cheques, then
        // notes.
        return new("NewDataSet", "OnMuhasebeBilanco", "XtraReportOnMuhasebeBilanco", [new ReportDataTable("OnMuhasebeBilanco", Columns, rows)]);
    }
}
