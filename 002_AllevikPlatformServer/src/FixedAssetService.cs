using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The fixed asset custody and custody return forms (module 10): the selected custody rows, or every
/// custody of the personnel card given as the document, within the user's rights.
/// </summary>
internal sealed class FixedAssetService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal const string Program = "12-2-3";

    /// <summary>Either custody rows or one personnel card is chosen, never both and never neither.</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        var selected = input.FixedAssetCustodyIds is { Length: > 0 };
        if (input.Module != 10 || input.Type is not (1 or 2) || selected == input.DocumentId > 0 || input.FixedAssetCustodyIds?.Length > 500 ||
            input.CustomerId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } ||
            input.Departments is { Length: > 0 } || input.Visibility != "all")
            throw new ArgumentException("Zimmet formu için zimmet satırları veya tek personel seçin.");
    }

    internal async Task<ReportDataSnapshot> CustodyPrint(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        Validate(input);
        var (_, access) = await identities.ReadAccessAsync(menu, Program, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var scope = new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows);
        string assets = await scope.Where("Demirbaslar", "d", ct, false), people = await scope.Where("Personel", "p", ct, false);
        var ids = input.FixedAssetCustodyIds ?? [];
        var rows = await SqlRowReader.Read(c, null,
            SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + SqlXmlList.Materialize("@ids") + $"""
SELECT z.Id ZimmetId,z.Miktar,d.Kodu DemirbasKodu,d.Adi DemirbasAdi,p.Kodu PersonelKodu,LTRIM(RTRIM(CONCAT(p.Adi,N' ',p.Soyad))) PersonelAdi,p.TckNo PersonelTckNo
FROM dbo.DemirBasZimmetleri z
JOIN dbo.Personel p ON p.PersonelId=z.PersonelId AND p.SirketKodu=z.SirketKodu
JOIN dbo.Demirbaslar d ON d.Id=z.DemirbasId AND d.SirketKodu=z.SirketKodu
WHERE z.SirketKodu=@company AND {assets} AND {people}
  AND (@person>0 AND z.PersonelId=@person OR @person=0 AND CONVERT(nvarchar(20),z.Id) IN(SELECT value FROM {SqlXmlList.Rows("@ids")}))
ORDER BY p.Kodu,z.Id
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@codes", SqlXmlList.Serialize(access.Codes)), ("@departments", SqlXmlList.Serialize(access.Departments)),
            ("@types", SqlXmlList.Serialize(access.HiddenTypes)), ("@ids", SqlXmlList.Serialize(ids)), ("@person", input.DocumentId));
        // A selected custody row that is missing or out of scope refuses the whole form.
        if (ids.Length > 0 && rows.Count != ids.Length) throw new ErpAccessDeniedException();
        var mode = ReportDataCatalog.Mode(10, input.Type);
        return new(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, mode.Member, rows)]);
    }
}
