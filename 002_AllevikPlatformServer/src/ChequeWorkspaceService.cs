/*
 * Builds the print data for the cheque and note workspace. Flags reads the user's hidden-document
 * right (always true for admins) and the company's actual-hidden setting from the system database.
 * List passes both flags, the caller's resolved access and a Turkish amount-words function to
 * ChequeListReportStore. Report runs in this order: Validate, then the user and permission checks,
 * then a scoped query for exactly the selected cards. Each selected card gets its amount in words,
 * and note forms also get a lira/kuruş split.
 */
using System.Globalization;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The cheque and note workspace's prints: the cheque/note lists (module 6, types 1, 2, 7, 8) and the
/// printed cheque (type 5) and note (type 11) forms of the selected cards, amounts in Turkish words.
/// </summary>
internal sealed class ChequeWorkspaceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>Hidden-document use (admins always) and the company's actual-hidden document setting.</summary>
    private async Task<(bool Hidden, bool Actual)> Flags(CancellationToken ct)
    {
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws if the user or company row is absent, so that case ends in an exception
        // rather than access denied.
        var user = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici!.Id))).Single();
        var company = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeYapisiFiiliGercekSeklindeOlsun FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id))).Single();
        // Both columns count only when they are exactly true; null or false reads as false.
        return (menu.AktifKullanici.Admin || user.GetValueOrDefault("GizliBelgeKullanimi") is true, company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true);
    }

    /// <summary>The list report within the access the reader resolved for it.</summary>
    internal async Task<ReportDataSnapshot> List(ReportPrintFilter input, CustomerAccess access, ReportDataCatalog catalog, CancellationToken ct)
    {
        var (hidden, actual) = await Flags(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new ChequeListReportStore(c, menu.SirketNo!, access, settings.CommandTimeoutSeconds, hidden, actual).Read(input, catalog, new ErpAmountWords(config).Turkish, ct);
    }

    /// <summary>1 to 100 selected cards and no other document, customer or list filter.</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        // Ids [4,4] give a distinct count of 1 against a length of 2 and fail. A null list, an
        // empty list, 101 ids or any id of zero or below also fail.
        if (input.Module != 6 || input.Type is not (5 or 11) || input.ChequeIds is not { Length: >= 1 and <= 100 } || input.ChequeIds.Any(id => id <= 0) ||
            input.ChequeIds.Distinct().Count() != input.ChequeIds.Length || input.DocumentId != 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 })
            throw new ArgumentException("Matbu çıktı için en fazla 100 farklı çek/senet seçin.");
    }

    /// <summary>The amount split for the note form: rounded half away from zero, lira and kuruş as text.</summary>
    internal static (string Lira, string Kurus) Split(decimal amount)
    {
        // Invariant culture keeps '.' as the separator. For example 1234.565 rounds to 1234.57 and
        // gives ("1234","57"); 12 gives ("12","00"); -0.005 rounds to -0.01 and gives ("-0","01").
        var parts = decimal.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("F2", CultureInfo.InvariantCulture).Split('.');
        return (parts[0], parts[1]);
    }

    /// <summary>The printed cheque or note forms of the selected cards; every card must be in scope.</summary>
    internal async Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        Validate(input);
        // The mode for module 6 and the type supplies the program checked below and the data set,
        // member and report class of the result.
        var mode = ReportDataCatalog.Mode(6, input.Type);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Read permission is checked on the mode's program, not on the receipt screen's.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, mode.Program))
            throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, mode.Program);
        // Only the hidden-use flag matters here; the actual-hidden setting is ignored.
        var (hidden, _) = await Flags(ct);
        bool note = input.Type == 11;
        string table = note ? "Senetler" : "Cekler";
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where(table, "c", ct);
        // Ids are matched as text against the serialized list. Hidden cards drop out unless
        // @hidden is set. The currency code comes from the lowest-Id currency row, or is empty
        // when none matches. Notes read both guarantors and cheques read the bank.
        var rows = await SqlRowReader.Read(c, null, SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + SqlXmlList.Materialize("@ids") + $"""
SELECT c.No,c.Vade,c.Tutar,ISNULL(d.MerkezBankasıKodu,N'') DovizTuruYazi,c.BorcluAdi,c.BorcluVergiNoTckNo,c.SeriNo,c.Aciklama,c.OdemeYeri,{(note ? "c.Kefil1,c.Kefil2" : "c.Banka")}
FROM dbo.{table} c OUTER APPLY(SELECT TOP(1) MerkezBankasıKodu FROM dbo.Dovizturleri d WHERE d.DovizTuru=c.DovizTuru ORDER BY d.Id) d
WHERE {where} AND CONVERT(nvarchar(20),c.Id) IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND (@hidden=1 OR ISNULL(c.GizliBelge,0)=0)
ORDER BY c.Vade,c.Id
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@codes", SqlXmlList.Serialize(access.Codes)), ("@departments", SqlXmlList.Serialize(access.Departments)),
            ("@types", SqlXmlList.Serialize(access.HiddenTypes)), ("@ids", SqlXmlList.Serialize(input.ChequeIds!)), ("@hidden", hidden));
        // Any selected card that is missing, out of scope, hidden or in the other table shortens
        // the result. With 3 ids and 2 rows, the request is denied.
        if (rows.Count != input.ChequeIds!.Length) throw new ErpAccessDeniedException();
        var words = new ErpAmountWords(config);
        foreach (var row in rows)
        {
            // A null amount is printed as zero.
            var amount = Convert.ToDecimal(row["Tutar"] ?? 0m);
            row["TutarYazi"] = words.Turkish(amount);
            // Only note forms get the TLStr and KrStr columns; cheques carry only TutarYazi.
            if (note) (row["TLStr"], row["KrStr"]) = Split(amount);
        }
        return new(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, mode.Member, rows)]);
    }
}
