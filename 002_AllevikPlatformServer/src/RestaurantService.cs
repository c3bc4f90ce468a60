/*
 * Builds the report data for printing one restaurant check (type 1) or printer slip (type 2) from
 * its stored e-adisyon document. Snapshot first validates the filter, then calls Access for the
 * "jobs" area with the read operation. It reads the stored XmlUbl bytes of the document in the
 * session's company and passes them through ElectronicToolsService.ReceiptContent. Lines turns the
 * resulting UBL into one row per line, with keys matching Columns, and the snapshot wraps those
 * rows as a single table.
 */
using System.Globalization;
using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The restaurant check (module 45, type 1) and kitchen/bar printer slip (type 2), printed from the
/// company's e-adisyon record.
/// </summary>
internal sealed class RestaurantService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    /// <summary>
    /// The row schema of the single report table; Lines must produce dictionaries with exactly
    /// these keys, and GenelToplam repeats the same grand total on every row.
    /// </summary>
    internal static readonly ReportDataColumn[] Columns = [new("No", "string"), new("Tarih", "string"), new("Yazici", "string"), new("SiraNo", "int"),
        new("UrunAdi", "string"), new("Miktar", "decimal"), new("Fiyat", "decimal"), new("Tutar", "decimal"), new("GenelToplam", "decimal")];

    /// <summary>
    /// Only "jobs" maps to a program code; any other area throws before the menu is loaded.
    /// </summary>
    internal static string Program(string area) => area switch
    {
        "jobs" => "10-2-13",
        _ => throw new ArgumentException("Restoran alanı geçersiz.")
    };

    internal async Task<BankContext> Access(string area, string operation, CancellationToken ct)
    {
        var program = Program(area);
        await menu.YukleAsync(ct);
        // A session without an active user is denied instead of failing later on a null user.
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Both checks must pass: the user may use the session company, and holds the operation's
        // right on this program.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, operation, ct, program))
            throw new ErpAccessDeniedException();
        return new(menu.SirketNo!, menu.AktifSirket!.Id, user.Id, user.DisplayName, await identities.CustomersAsync(user, menu.SirketNo, ct, program));
    }

    /// <summary>One check; the printer slip also names its printer (at most 100 characters).</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        // For the printer rule, (Type == 2) must equal "printer given": type 2 with "Bar" passes,
        // type 2 with a blank printer fails, and type 1 with "Bar" fails; a null printer passes
        // the 100-character test.
        if (input.Module != 45 || input.Type is not (1 or 2) || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all" ||
            (input.Type == 2) != !string.IsNullOrWhiteSpace(input.RestaurantPrinter) || input.RestaurantPrinter?.Length > 100)
            throw new ArgumentException("Adisyon baskısında tek adisyon seçin; mutfak/bar fişi için yazıcıyı da seçin.");
    }

    /// <summary>The check's lines in order; numbers are read invariantly and a missing one is 0.</summary>
    internal static List<Dictionary<string, object?>> Lines(XDocument ubl, string? printer)
    {
        // A document without a root element is reported as a 409 conflict.
        var root = ubl.Root ?? throw new CardRuleException("Adisyon UBL boş.", 409);
        // A missing element or an unparseable value becomes 0 instead of throwing; parsing uses
        // the invariant culture, so "1234.50" reads as 1234.50 whatever the server culture.
        static decimal D(XElement? e) => decimal.TryParse(e?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        var total = D(root.Element(Cac + "LegalMonetaryTotal")?.Element(Cbc + "PayableAmount"));
        // Only Cac CreditNoteLine elements are read, in document order; with none, the result is
        // an empty list, and SiraNo is the 1-based position.
        return root.Elements(Cac + "CreditNoteLine").Select((l, i) => new Dictionary<string, object?>
        {
            ["No"] = root.Element(Cbc + "ID")?.Value, ["Tarih"] = root.Element(Cbc + "IssueDate")?.Value, ["Yazici"] = printer ?? "", ["SiraNo"] = i + 1,
            ["UrunAdi"] = l.Element(Cac + "Item")?.Element(Cbc + "Name")?.Value, ["Miktar"] = D(l.Element(Cbc + "CreditedQuantity")),
            ["Fiyat"] = D(l.Element(Cac + "Price")?.Element(Cbc + "PriceAmount")), ["Tutar"] = D(l.Element(Cbc + "LineExtensionAmount")), ["GenelToplam"] = total
        }).ToList();
    }

    internal async Task<ReportDataSnapshot> Snapshot(ReportPrintFilter input, CancellationToken ct)
    {
        // Validation runs before any menu load or database work, so a malformed filter fails with
        // an ArgumentException.
        Validate(input);
        var context = await Access("jobs", "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The company filter makes another company's document id find no row, and that case is
        // reported as access denied rather than not found.
        var row = (await SqlRowReader.Read(c, null, "SELECT XmlUbl FROM dbo.EAdisyon WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
            ("@id", input.DocumentId), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A null, non-byte or empty XmlUbl value is a 409 conflict.
        if (row.GetValueOrDefault("XmlUbl") is not byte[] { Length: > 0 } stored) throw new CardRuleException("Adisyon belgesi bulunamadı.", 409);
        // The printer name is passed only for the type 2 slip, so the check's Yazici column stays
        // empty.
        var lines = Lines(XDocument.Load(new MemoryStream(ElectronicToolsService.ReceiptContent(stored, "xml"))), input.Type == 2 ? input.RestaurantPrinter : null);
        return new("NewDataSet", "Table1", "XtraReportBosSerbestRapor", [new ReportDataTable("Table1", Columns, lines)]);
    }
}
