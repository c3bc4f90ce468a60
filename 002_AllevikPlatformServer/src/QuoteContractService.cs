/*
 * Builds the data snapshot for printing one quote. The kind selects the mode, the program and the
 * stored type. The user must be active, allowed in the company and hold the read right on the
 * kind's program before any query runs. The header is read under the user's customer scope and
 * must match both id and type. Its lines are then read, and Line flattens each one with the
 * header's fields into one table of the module 14 print mode.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Prints one sales quote given (Turu 2) or purchase quote received (Turu 1) with its lines, under
/// the quote kind's program and the user's customer rights.
/// </summary>
internal sealed class QuoteContractService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>The stored quote type of a kind, as orders store theirs: 2 for sales, 1 for purchases.</summary>
    internal static int Type(string kind) => QuoteMode.Get(kind).Kind == "sales" ? 2 : 1;

    /// <summary>A detail row: the header's and customer's fields repeated on every line.</summary>
    internal static Dictionary<string, object?> Line(Dictionary<string, object?> header, Dictionary<string, object?> line) => new()
    {
        ["Tarih"] = header.GetValueOrDefault("Tarih"), ["No"] = header.GetValueOrDefault("No"), ["Aciklama"] = header.GetValueOrDefault("Aciklama"),
        ["GenelToplam"] = header.GetValueOrDefault("GenelToplam"), ["CariKodu"] = header.GetValueOrDefault("CariKodu"), ["CariAdi"] = header.GetValueOrDefault("CariAdi"),
        ["CariAdres"] = header.GetValueOrDefault("CariAdres"), ["MalzemeKodu"] = line.GetValueOrDefault("MalzemeKodu"), ["MalzemeAdi"] = line.GetValueOrDefault("MalzemeAdi"),
        ["Miktar"] = line.GetValueOrDefault("Miktar"), ["Fiyat"] = line.GetValueOrDefault("Fiyat"), ["Tutar"] = line.GetValueOrDefault("Tutar"),
        ["KalemAciklama"] = line.GetValueOrDefault("Aciklama")
    };

    /// <summary>
    /// The steps must run in order, because the header read is the only scope check and the lines
    /// are read afterwards by id alone.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(string kind, int id, ReportDataCatalog catalog, CancellationToken ct)
    {
        var mode = QuoteMode.Get(kind);
        // The id is checked before the menu loads or any database work starts.
        if (id <= 0) throw new ArgumentException("Yazdırılacak tek bir teklif seçin.");
        // YukleAsync must run before AktifKullanici is read.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, mode.Program))
            throw new ErpAccessDeniedException();
        // The codes, departments and hidden types returned here are serialized as XML lists for
        // the scope clause.
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, mode.Program);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Both reads run without a transaction, so they see separate snapshots of the data.
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("Teklifler", "a", ct);
        var lists = SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types");
        (string, object?)[] args = [("@company", menu.SirketNo), ("@id", id), ("@type", Type(kind)), ("@codes", SqlXmlList.Serialize(access.Codes)),
            ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes))];
        // A missing quote, one of the other kind and one out of the user's scope are refused alike.
        var header = (await SqlRowReader.Read(c, null, lists + $"""
SELECT a.Tarih,a.No,a.Aciklama,a.GenelToplam,k.Kodu CariKodu,k.Adi CariAdi,k.Adres CariAdres
FROM dbo.Teklifler a LEFT JOIN dbo.Cariler k ON k.CariId=a.CariId AND k.SirketKodu=a.SirketKodu
WHERE a.TeklifId=@id AND a.Turu=@type AND {where}
""", settings.CommandTimeoutSeconds, ct, args)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The left join keeps lines whose material is missing, with a null code and name.
        var lines = await SqlRowReader.Read(c, null, """
SELECT m.Kodu MalzemeKodu,m.Adi MalzemeAdi,d.Miktar,d.Fiyat,d.Tutar,d.Aciklama
FROM dbo.TeklifDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
WHERE d.TeklifId=@id ORDER BY d.ID
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", id));
        // The stored type doubles as the print type: sales is 2 and purchases is 1.
        var print = ReportDataCatalog.Mode(14, Type(kind));
        // A quote with no lines yields an empty table, so its header fields do not appear either.
        return new(print.DataSet, print.Member, print.ReportClass, [catalog.Table(print.DataSet, print.Member, lines.Select(l => Line(header, l)).ToList())]);
    }
}
