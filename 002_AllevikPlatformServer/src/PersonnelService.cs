using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The personnel card, entry and exit forms (module 18, types 7-9) of one personnel card.
/// </summary>
internal sealed class PersonnelService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal static readonly ReportDataColumn[] Columns = [new("SicilNo", "string"), new("AdiSoyadi", "string"), new("TcKimlikNo", "string"), new("Bolum", "string"),
        new("Gorevi", "string"), new("GirisTarihi", "dateTime"), new("CikisTarihi", "dateTime")];

    internal static void Validate(ReportPrintFilter input)
    {
        if (input.Module != 18 || input.Type is not (7 or 8 or 9) || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all")
            throw new ArgumentException("Personel formunda tek personel seçin; ek filtre kullanılamaz.");
    }

    /// <summary>The card's fields as the forms print them; the name is first name and surname.</summary>
    internal static Dictionary<string, object?> Row(Dictionary<string, object?> card) => new()
    {
        ["SicilNo"] = card.GetValueOrDefault("Kodu"),
        ["AdiSoyadi"] = $"{card.GetValueOrDefault("Adi")} {card.GetValueOrDefault("Soyad")}".Trim(),
        ["TcKimlikNo"] = card.GetValueOrDefault("TckNo"),
        ["Bolum"] = card.GetValueOrDefault("DepartmanKodu"),
        ["Gorevi"] = card.GetValueOrDefault("GorevKodu"),
        ["GirisTarihi"] = card.GetValueOrDefault("IseGirisTarihi"),
        ["CikisTarihi"] = card.GetValueOrDefault("IstenCikisTarihi")
    };

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // A personnel menu program, when given, is the one whose read right is checked.
        var program = input.PersonnelProgram ?? "7-1-1";
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program))
            throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var card = (await SqlRowReader.Read(c, null, "SELECT * FROM dbo.Personel WHERE SirketKodu=@company AND PersonelId=@id", settings.CommandTimeoutSeconds, ct,
            ("@company", menu.SirketNo), ("@id", input.DocumentId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var reportClass = input.Type switch { 8 => "XtraReportPersonnelEntryWeb", 9 => "XtraReportPersonnelExitWeb", _ => "XtraReportPersonnelCardWeb" };
        return new("PersonelReport", "Personel", reportClass, [new ReportDataTable("Personel", Columns, [Row(card)])]);
    }
}
