using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The unclosed customer accounts prints (module 2): debtors to collect from (type 5), creditors to
/// pay (type 6) and the detailed payments (type 11). Each customer's closing side settles its oldest
/// open items first; what is left open is printed with its overdue days.
/// </summary>
internal sealed class CustomerOpenAccountsService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, ReportDataCatalog catalog)
{
    internal static (int Type, string Program) Mode(string mode) => mode switch
    {
        "receivables" => (5, "4-3-8"),
        "payables" => (6, "4-3-9"),
        "payment-details" => (11, "4-3-24"),
        _ => throw new ArgumentException("Kapanmamış hesaplar rapor modu geçersiz.")
    };

    internal async Task<CustomerAccess> Access(string mode, CancellationToken ct)
    {
        var program = Mode(mode).Program;
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program))
            throw new ErpAccessDeniedException();
        return await identities.CustomersAsync(user, menu.SirketNo, ct, program);
    }

    /// <summary>
    /// One customer's open items, movements in date order: receivables take debits as items and
    /// credits as closings, payables the other way round. Closings settle the oldest items first;
    /// fully settled items are left out. Days are counted from the due date (the date when none).
    /// </summary>
    internal static List<Dictionary<string, object?>> OpenItems(IReadOnlyList<Dictionary<string, object?>> movements, bool receivable, DateTime today)
    {
        static decimal D(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v and not DBNull ? Convert.ToDecimal(v) : 0m;
        string item = receivable ? "Borc" : "Alacak", closing = receivable ? "Alacak" : "Borc";
        var left = movements.Sum(m => D(m, closing));
        var open = new List<Dictionary<string, object?>>();
        foreach (var m in movements.Where(m => D(m, item) > 0m))
        {
            var amount = D(m, item);
            var settled = Math.Min(amount, Math.Max(left, 0m));
            left -= settled;
            if (amount - settled <= 0m) continue;
            var due = m.GetValueOrDefault("Vade") as DateTime? ?? m.GetValueOrDefault("Tarih") as DateTime? ?? today;
            open.Add(new(m) { ["Tutar"] = amount, ["AcikTutar"] = amount - settled, ["GecenGun"] = (today.Date - due.Date).Days });
        }
        return open;
    }

    internal async Task<ReportDataSnapshot> Read(CustomerOpenAccountsFilter filter, CancellationToken ct)
    {
        var (type, _) = Mode(filter.Mode);
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        var access = await Access(filter.Mode, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("Cariler", "c", ct);
        var movements = await SqlRowReader.Read(c, null, SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + $"""
SELECT c.Kodu CariKodu,c.Adi CariAdi,h.*
FROM dbo.Cariler c JOIN dbo.CariHareketleri h ON h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu
WHERE {where} ORDER BY c.Kodu,c.CariId,h.Tarih,h.ID
""", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@codes", SqlXmlList.Serialize(access.Codes)),
            ("@departments", SqlXmlList.Serialize(access.Departments)), ("@types", SqlXmlList.Serialize(access.HiddenTypes)));
        var today = DateTime.Today;
        string[] fields = ["CariKodu", "CariAdi", "Tarih", "Vade", "No", "BelgeNo", "Aciklama", "DovizTuru", "Tutar", "DovizTutar", "AcikTutar", "GecenGun"];
        var rows = movements.GroupBy(m => m["CariId"]).SelectMany(customer => OpenItems(customer.ToList(), type == 5, today))
            .Select(item => fields.ToDictionary(f => f, f => item.GetValueOrDefault(f) is DBNull ? null : item.GetValueOrDefault(f))).ToList();
        if (type == 11) foreach (var row in rows) row["Rapor Filtresi"] = $"Tarih : {today:dd.MM.yyyy}";
        var mode = ReportDataCatalog.Mode(2, type);
        return new(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, mode.Member, rows)]);
    }
}
