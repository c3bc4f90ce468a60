/*
 * Builds the printed customer statement in two steps. DemandReport turns the print filter into a
 * statement filter and checks the program right, the requested departments, the hidden-document
 * right on the system database and the card's scope on the company database; it returns the card
 * row. Report runs those checks first and reads a company flag. Then, in one serializable
 * transaction, it reads the movements and their report fields and computes the statement. Finally
 * it returns a snapshot with a heading table and a detail table.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The printed statement of one customer card (module 2, type 1): its heading and its movements
/// with the balance brought forward, in the filter's visibility and departments.
/// </summary>
internal sealed class CustomerStatementService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal const string Program = "4-3-31";

    /// <summary>
    /// The statement's checks: the print filter, the read right, departments within the user's,
    /// hidden documents only with the hidden right, and the card within the user's scope.
    /// </summary>
    internal async Task<(CustomerAccess Access, CustomerStatementFilter Filter, Dictionary<string, object?> Card)> DemandReport(ReportPrintFilter input, CancellationToken ct)
    {
        var filter = CustomerStatementReportRules.Filter(input);
        var (user, access) = await identities.ReadAccessAsync(menu, Program, ct);
        // A null department list gives null from ?., which is not true, so no department filter
        // passes. A list holding any department outside the user's, e.g. [3] when the user has
        // [1,2], is denied.
        if (!access.Unrestricted && filter.Departments?.Any(d => !access.Departments.Contains(d)) == true) throw new ErpAccessDeniedException();
        await using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
            // Only the value true passes: a false or database null flag denies hidden documents to
            // a non-admin.
            if (filter.Visibility == "hidden" && !user.Admin && flags.GetValueOrDefault("GizliBelgeKullanimi") is not true) throw new ErpAccessDeniedException();
        }
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("Cariler", "c", ct);
        // The three XML lists are materialized ahead of the query from the user's codes,
        // departments and hidden types. A card that does not exist and one outside the scope both
        // give no row, so both surface as the same access error. A missing currency, salesperson
        // or group falls back to TRY, Tanımsız or empty text.
        var card = (await SqlRowReader.Read(c, null, SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + $"""
SELECT c.CariId,c.Kodu,c.Adi,c.Adres,c.Il,c.Ilce,c.VergiNo Vno,c.VergiDaire Vdaire,COALESCE(d.MerkezBankasıKodu,N'TRY') CariDovizTuru,
  COALESCE(p.Adi,N'Tanımsız') SorumluSaticiTemsilciPlasiyer,COALESCE(c.GrupKodu,N'') CariGrupKodu,COALESCE(g.Adi,N'') CariGrupAdi
FROM dbo.Cariler c LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=c.DovizTuru
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu
LEFT JOIN dbo.CariGruplari g ON g.GrupKodu=c.GrupKodu AND g.SirketKodu=c.SirketKodu
WHERE c.CariId=@id AND {where}
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", filter.CustomerId), ("@codes", SqlXmlList.Serialize(access.Codes)),
            ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes)))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return (access, filter, card);
    }

    internal async Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        var (access, filter, card) = await DemandReport(input, ct);
        var actual = await menu.FiiliGercekBelgeYapisiAsync(ct);
        bool blocked;
        await using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            // Only a true AlisFaturaUyusmazlikAktif sets blocked; the value is handed to the
            // report field reader.
            blocked = (await SqlRowReader.Read(system, null, "SELECT AlisFaturaUyusmazlikAktif FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id))).Single()["AlisFaturaUyusmazlikAktif"] is true;
        }
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable keeps the movements and their report fields consistent with each other.
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var cutoff = ReportPrintRules.End(filter.To);
        // An unrestricted user passes null departments, a restricted one their own list.
        var movements = await SqlCustomerStatementReader.Read(c, menu.SirketNo!, filter, access.Unrestricted ? null : access.Departments, actual, settings.CommandTimeoutSeconds, ct, true, tx);
        // Movements before From only feed the balance brought forward, so only the others get report fields.
        var fields = await SqlCustomerStatementReportReader.Read(c, menu.SirketNo!, filter.CustomerId,
            movements.Where(m => m.Date >= filter.From.ToDateTime(TimeOnly.MinValue) && m.Date <= cutoff).Select(m => m.Id).ToArray(), blocked, settings.CommandTimeoutSeconds, ct, tx);
        // The statement sees only movements up to the cutoff, while the heading sums below use
        // every movement read.
        var statement = CustomerStatementRules.Calculate(filter, movements.Where(m => m.Date <= cutoff));
        var details = CustomerStatementReportRules.Details(statement, fields);
        await tx.CommitAsync(ct);
        var heading = new Dictionary<string, object?>(card);
        heading.Remove("CariId");
        heading["BaslangicTarihi"] = filter.From.ToDateTime(TimeOnly.MinValue); heading["BitisTarihi"] = cutoff; heading["Devir"] = statement.Opening; heading["Bakiye"] = statement.Closing;
        // These sums run over all movements returned, including any dated after the cutoff, so
        // they are not limited to the statement's range.
        heading["BakiyeSonuc"] = movements.Sum(m => m.Debit - m.Credit); heading["DovizBakiye"] = movements.Sum(m => m.CurrencyDebit - m.CurrencyCredit);
        var mode = ReportDataCatalog.Mode(2, CustomerStatementMode.Pdf);
        // The heading table gets the single heading row; the details go to the table named by the
        // mode's Member.
        return new(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, "DataTableCariHesapExtresiBaslik", [heading]), catalog.Table(mode.DataSet, mode.Member, details)]);
    }
}
