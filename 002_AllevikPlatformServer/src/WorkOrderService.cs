/*
 * Builds the data for printing one production work order. Print checks the filter with Validate,
 * refuses an unconfigured or demo setup, and reads the user's access for Program. On one open
 * company connection it reads the order header, limited by the access scope, and then the order's
 * material lines. The header row comes first. Each material line follows it, carrying the header's
 * order number and date. Every row's quantity is then multiplied by the factor from Factor, and
 * the rows go out as one table shaped by Columns.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The production work order print (module 9: type 6 whole, type 13 for a part quantity): the
/// product, then the order's material lines, within the user's rights on the work order program.
/// </summary>
internal sealed class WorkOrderService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    internal const string Program = "5-2-1";
    /// <summary>
    /// Both the header SELECT aliases and the keys built for the material lines use these seven
    /// names.
    /// </summary>
    internal static readonly ReportDataColumn[] Columns = [new("IsemriNo", "string"), new("Tarih", "dateTime"), new("MalzemeKodu", "string"), new("MalzemeAdi", "string"),
        new("Miktar", "decimal"), new("Birim", "string"), new("Aciklama", "string")];

    /// <summary>One work order; the part print (13) needs a positive quantity, the whole print none.</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        // Every filter except DocumentId must be empty. Type 13 with a quantity of null or 0 is
        // refused, and so is type 6 with any quantity, such as 5.
        if (input.Module != 9 || input.Type is not (6 or 13) || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all" ||
            (input.Type == 13 ? input.WorkOrderQuantity is not > 0m : input.WorkOrderQuantity is not null))
            throw new ArgumentException("İş emri baskısında tek iş emri seçin; parçalı baskıda miktarı girin.");
    }

    /// <summary>
    /// The factor the order's quantities print with: 1 for the whole order, else the part over the
    /// order quantity. A part above the order quantity, or an order without quantity, is refused.
    /// </summary>
    internal static decimal Factor(decimal orderQuantity, decimal? part)
    {
        // The whole print keeps quantities as stored, whatever the order quantity is, even 0.
        if (part is null) return 1m;
        // For example, an order of 200 with a part of 250 is refused, and so is an order of 0 with
        // any part.
        if (orderQuantity <= 0m || part > orderQuantity) throw new CardRuleException("Parçalı baskı miktarı iş emri miktarını aşamaz.", 409);
        // For example, a part of 50 of an order of 200 gives 0.25, so a material line of 8 prints
        // as 2.
        return part.Value / orderQuantity;
    }

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        // The refusal comes before any database read.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        // Only the access is used; the first value of the pair is discarded.
        var (_, access) = await identities.ReadAccessAsync(menu, Program, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Builds the scope condition on alias w. The header query below embeds it, with the access
        // codes, departments and hidden types materialized ahead of the SELECT.
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("UretimIsEmirleri", "w", ct, false);
        // An order that is missing or outside the scope both end as access denied. SingleOrDefault
        // throws if more than one row comes back.
        var header = (await SqlRowReader.Read(c, null, SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + $"""
SELECT w.No IsemriNo,w.Tarih,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,w.Miktar,m.Brm1 Birim,w.Aciklama
FROM dbo.UretimIsEmirleri w LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=w.MalzemeId AND m.SirketKodu=w.SirketKodu
WHERE w.IsEmriId=@id AND {where}
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", input.DocumentId), ("@codes", SqlXmlList.Serialize(access.Codes)),
            ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes)))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A null header quantity counts as 0, so a part print of such an order is refused by
        // Factor.
        var factor = Factor(Convert.ToDecimal(header["Miktar"] ?? 0m), input.WorkOrderQuantity);
        // The lines are read by order ID alone; access was already settled by the header query.
        // Materials are matched on the session company, and the lines keep the order of d.ID.
        var lines = await SqlRowReader.Read(c, null, """
SELECT m.Kodu MalzemeKodu,m.Adi MalzemeAdi,d.Miktar,m.Brm1 Birim
FROM dbo.UretimIsEmriDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
WHERE d.IsEmriId=@id ORDER BY d.ID
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", input.DocumentId));
        var rows = new List<Dictionary<string, object?>> { header };
        // Lines copy the header's order number and date and leave Aciklama empty.
        foreach (var line in lines) rows.Add(new() { ["IsemriNo"] = header["IsemriNo"], ["Tarih"] = header["Tarih"], ["MalzemeKodu"] = line["MalzemeKodu"], ["MalzemeAdi"] = line["MalzemeAdi"],
            ["Miktar"] = line["Miktar"], ["Birim"] = line["Birim"], ["Aciklama"] = "" });
        // The header row is scaled too. A null quantity becomes 0.
        foreach (var row in rows) row["Miktar"] = Convert.ToDecimal(row["Miktar"] ?? 0m) * factor;
        return new("NewDataSet", "Table1", "XtraReportWorkOrderWeb", [new ReportDataTable("Table1", Columns, rows)]);
    }
}
