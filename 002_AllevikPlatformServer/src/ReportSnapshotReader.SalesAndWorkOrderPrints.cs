/*
 * Builds the print data for several report kinds and supplies string-keyed row readers for the
 * report stores to share. Each print method first checks its filter and throws ArgumentException
 * when the filter holds extra or missing filters. It throws ErpAccessDeniedException when a
 * permission or identity check fails. Only after these checks does it open a connection, read
 * tables through a store or service, and wrap them in a ReportDataSnapshot. The static Row, Field,
 * Detail and Line helpers read dictionary values, using zero, null or an empty string when a key
 * is missing.
 */
using System.Globalization;
using Allevik.Platform.Application;
using Allevik.Platform.Application.PreAccounting;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    /// <summary>
    /// Accepts only when Balance is set, From and To both equal its Date, no document or customer
    /// is chosen, every id array is null or empty, and Visibility is exactly "all". For example, a
    /// Balance Date of 31 Dec with To set to 30 Dec throws.
    /// </summary>
    private static BalanceRequest BalancePrintInput(ReportPrintFilter f) =>
        f.Balance is { Date: var balance } && f.From == balance && f.To == balance
        && f.DocumentId == 0 && f.CustomerId == 0 && f.CashIds?.Length is not > 0
        && f.MaterialIds?.Length is not > 0 && f.Departments?.Length is not > 0
        && f.ProjectIds?.Length is not > 0 && f.Visibility == "all"
            ? f.Balance
            : throw new ArgumentException("Bilanço çıktısı için hesaplanan bilanço seçeneklerini kullanın.");

    private async Task<(BankContext Context, bool Hidden)> ReceivedOrderAccess(
        ReportPrintFilter input, CancellationToken ct)
    {
        // The code check comes before Validate, so a request for any other code counts as access
        // denied rather than as invalid input.
        var report = input.ReceivedOrderReport
            ?? throw new ArgumentException("Alınan sipariş rapor filtrelerini seçin.");
        if (report.Code is not "2-3-15")
            throw new ErpAccessDeniedException();
        ServiceReportRules.Validate(report);
        // When no configuration is injected, an empty one is built; the other service factories
        // below use the same fallback.
        var audit = new AccountingAuditService(menu, identities, settings,
            configuration ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        var access = await audit.Access(report.Code, ct, true);
        // The request's scope must equal the scope derived from the returned context, and a
        // mismatch counts as denied access, not as bad input.
        return report.Scope == AccountingAuditService.Scope(access.Item1)
            ? access
            : throw new ErpAccessDeniedException();
    }

    private async Task<ReportDataSnapshot> ReceivedOrderPrint(
        ReportPrintFilter input, CancellationToken ct)
    {
        // The connection opens only after access succeeds, and the null-forgiving use of
        // ReceivedOrderReport below holds because the access step already threw when it was null.
        var (context, hidden) = await ReceivedOrderAccess(input, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var table = await new ServiceReportStore(
            connection, settings.CommandTimeoutSeconds, context, hidden)
            .Read(ServiceReportRules.Get("2-3-15"), input.ReceivedOrderReport!, ct);
        // The single table is renamed so that its name matches the "Table1" name passed to the
        // snapshot.
        return new ReportDataSnapshot("NewDataSet", "Table1", "XtraReportBosSerbestRapor",
            [table with { Name = "Table1" }]);
    }

    private async Task<ReportDataSnapshot> SalesContractPrint(
        ReportPrintFilter input, CancellationToken ct)
    {
        // Null arrays do not match the Length patterns, so they pass. For example, Module 26, Type
        // 1, DocumentId 5 with PendingOnly true is rejected.
        if (input is not { Module: 26, Type: 1, DocumentId: > 0, CustomerId: 0 }
            or { CashIds.Length: > 0 } or { MaterialIds.Length: > 0 }
            or { ProjectIds.Length: > 0 } or { Departments.Length: > 0 }
            or { Visibility: not "all" } or { PendingOnly: true })
            throw new ArgumentException("Sözleşme çıktısı için tek bir sözleşme seçin; ek filtre kullanılamaz.");
        // Menu state is loaded before the active user and company number are read, and the company
        // permission is checked before any connection opens.
        await menu.YukleAsync(ct);
        var actor = menu.AktifKullanici;
        var company = await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct);
        if (!company) throw new ErpAccessDeniedException();
        // The customer access for code 14-5-4 is passed into the store, which applies it when
        // reading the contract.
        var access = await identities.CustomersAsync(actor, menu.SirketNo, ct, "14-5-4");
        using var business = menu.SirketBaglantisiOlustur();
        await business.OpenAsync(ct);
        // The snapshot below indexes tables 0 to 4, so Print must return at least five tables.
        var tables = await new SalesContractStore(
                business, menu.SirketNo, settings.CommandTimeoutSeconds, access,
                actor.Id, actor.DisplayName, menu.BolumNo ?? string.Empty)
            .Print(input.DocumentId, ct);
        // The firm and user rows come from a second, separate connection, not from the business
        // connection.
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var firm = await ReportSystemIdentityReader.Company(
            system, menu.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
        var user = await ReportSystemIdentityReader.User(
            system, actor.Id, settings.CommandTimeoutSeconds, ct);
        // Exactly one firm row and one user row are required, so zero or duplicate rows count as
        // denied. The tables are placed in a fixed order: firm, two contract tables, user, then
        // the remaining three.
        return firm.Rows.Count is not 1 || user.Rows.Count is not 1
            ? throw new ErpAccessDeniedException()
            : new ReportDataSnapshot("NewDataSet", "OdemePlani", "XtraReportBosSerbestRapor",
                [firm, tables[0], tables[1], user, tables[2], tables[3], tables[4]]);
    }

    private async Task<(BankContext Context, bool Hidden)> SalesRepresentativeAccess(
        ReportPrintFilter input, CancellationToken ct)
    {
        // Both dates are required and every record filter is rejected, because this report takes
        // only a date range. Null arrays pass, since their Length check yields false.
        if (!input.From.HasValue || !input.To.HasValue || input.DocumentId != 0
            || input.CustomerId != 0 || input.CashIds?.Length is > 0
            || input.MaterialIds?.Length is > 0 || input.ProjectIds?.Length is > 0
            || input.Departments?.Length is > 0 || input.Visibility != "all")
            throw new ArgumentException(
                "Satış Tems(Plasiyer) Özet Raporu için tarih aralığı seçin; " +
                "bu kaynak raporda ek kayıt filtresi yoktur.");
        // The check uses a request with empty lists, null options and false. Unlike the
        // received-order path, no scope comparison follows, and the access result is returned as
        // it is.
        ServiceReportRules.Validate(new ServiceReportRequest(
            "2-3-14", input.From.Value, input.To.Value, [], [], null, null, false));
        var audit = new AccountingAuditService(menu, identities, settings,
            configuration ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        return await audit.Access("2-3-14", ct, true);
    }

    private async Task<ReportDataSnapshot> SalesRepresentativePrint(
        ReportPrintFilter input, CancellationToken ct)
    {
        var (context, hidden) = await SalesRepresentativeAccess(input, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The same request shape is rebuilt from From and To. The null-forgiving operators hold
        // because the access step already threw when either date was missing.
        var table = await new ServiceReportStore(
            connection, settings.CommandTimeoutSeconds, context, hidden)
            .Read(ServiceReportRules.Get("2-3-14"),
                new ServiceReportRequest("2-3-14", input.From!.Value, input.To!.Value, [], [], null, null, false), ct);
        return new ReportDataSnapshot("NewDataSet", "Table1", "XtraReportBosSerbestRapor",
            [table with { Name = "Table1" }]);
    }

    /// <summary>
    /// A new service is created on every call, with the same empty-configuration fallback.
    /// </summary>
    private SlaughterReportService SlaughterReports() =>
        new(menu, identities, settings,
            configuration ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());

    private Task<ReportDataSnapshot> SlaughterPrint(ReportPrintFilter filter, CancellationToken ct) =>
        SlaughterReports().Print(filter, ct);

    /// <summary>
    /// A missing productions dependency throws InvalidOperationException before any filter is
    /// examined.
    /// </summary>
    private Task<ReportDataSnapshot> TreeWorkOrderPrint(ReportPrintFilter input, CancellationToken ct) =>
        new TreeWorkOrderService(productions ?? throw new InvalidOperationException("Üretim servisi bulunamadı."))
            .Print(input, ct);

    /// <summary>
    /// True for module 27 with type 1, or for module 1 with type 101 or 102; Module 1 with Type 1,
    /// for example, gives false.
    /// </summary>
    private static bool WarehousePrintMode(ReportPrintFilter f) =>
        f is { Module: 27, Type: 1 } or { Module: 1, Type: 101 or 102 };

    /// <summary>
    /// Because this method is not async, an invalid filter throws at call time instead of inside
    /// the returned task. When no WeighbridgeMode is given, "tickets" is used.
    /// </summary>
    private Task<ReportDataSnapshot> WeighbridgePrint(ReportPrintFilter input, CancellationToken ct) =>
        input is { DocumentId: > 0, CustomerId: 0 }
        && input.CashIds?.Length is not > 0 && input.MaterialIds?.Length is not > 0
        && input.ProjectIds?.Length is not > 0 && input.Departments?.Length is not > 0
        && input.Visibility is "all" && input.PendingOnly is not true
        ? new WeighbridgeService(menu, identities, settings,
            configuration ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build())
            .Print(input.WeighbridgeMode ?? "tickets", input.DocumentId, ct)
        : throw new ArgumentException("Kantar fişi baskısında tek fiş seçin; ek filtre kullanılamaz.");

    private Task<ReportDataSnapshot> WorkOrderPrint(ReportPrintFilter input, CancellationToken ct)
    {
        // No filter validation happens here, so the whole filter goes to the service unchecked.
        var service = new WorkOrderService(menu, identities, settings, configuration
            ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        return service.Print(input, ct);
    }

    /// <summary>
    /// A missing key or null value gives an empty string. No culture is passed, so the current
    /// culture formats numbers, unlike the Field/Detail/Line text readers.
    /// </summary>
    internal static string RowText(Dictionary<string, object?> r, string key) =>
        Convert.ToString(r.GetValueOrDefault(key)) ?? "";

    /// <summary>
    /// A missing key or null value gives null. Any other value is formatted and parsed with the
    /// invariant culture, so a double 12.5 becomes "12.5" and then 12.5m, while non-numeric text
    /// throws FormatException.
    /// </summary>
    internal static decimal? RowNullableDecimal(Dictionary<string, object?> r, string key) =>
        r.GetValueOrDefault(key) is not null
            ? decimal.Parse(Convert.ToString(r.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "", CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// A missing key or null value becomes 0, and the conversion uses the current culture.
    /// </summary>
    internal static decimal RowDecimal(Dictionary<string, object?> row, string key) =>
        Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);

    /// <summary>
    /// Convert.ToInt32 rounds halves to even, so 2.5 gives 2, and values outside the int range
    /// throw OverflowException.
    /// </summary>
    internal static int RowInt(Dictionary<string, object?> row, string key) =>
        Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);

    internal static string RowString(Dictionary<string, object?> row, string key) =>
        Convert.ToString(row.GetValueOrDefault(key)) ?? "";

    /// <summary>
    /// The Field, Detail and Line families behave identically: a plain lookup, then
    /// invariant-culture conversions with 0 or an empty string for missing values.
    /// </summary>
    internal static object? FieldValue(Dictionary<string, object?> row, string field) =>
        row.GetValueOrDefault(field);

    internal static decimal FieldDecimal(Dictionary<string, object?> row, string field) =>
        Convert.ToDecimal(FieldValue(row, field) ?? 0, CultureInfo.InvariantCulture);

    internal static int FieldInt(Dictionary<string, object?> row, string field) =>
        Convert.ToInt32(FieldValue(row, field) ?? 0, CultureInfo.InvariantCulture);

    internal static string FieldText(Dictionary<string, object?> row, string field) =>
        Convert.ToString(FieldValue(row, field), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// The name argument is ignored. Keys compare ordinally, so "Amount" and "amount" are different
    /// fields.
    /// </summary>
    internal static Dictionary<string, object?> NewRow(string name) => new(StringComparer.Ordinal);

    internal static void SetFields(Dictionary<string, object?> row, string names, int start, Action<int, object?> set)
    {
        // Names are split on commas without trimming, so "A, B" looks up " B".
        var fields = names.Split(',');
        // Indexes run on from start, so names "A,B,C" with start 4 call set(4, A), set(5, B) and
        // set(6, C), and a missing key passes null.
        for (var index = 0; index < fields.Length; index++)
            set(start + index, FieldValue(row, fields[index]));
    }

    internal static object? DetailValue(Dictionary<string, object?> row, string field) =>
        row.GetValueOrDefault(field);

    internal static decimal DetailDecimal(Dictionary<string, object?> row, string field) =>
        Convert.ToDecimal(DetailValue(row, field) ?? 0, CultureInfo.InvariantCulture);

    internal static int DetailInt(Dictionary<string, object?> row, string field) =>
        Convert.ToInt32(DetailValue(row, field) ?? 0, CultureInfo.InvariantCulture);

    internal static string DetailText(Dictionary<string, object?> row, string field) =>
        Convert.ToString(DetailValue(row, field), CultureInfo.InvariantCulture) ?? "";

    internal static Dictionary<string, object?> NewDetailRow(string name) => new(StringComparer.Ordinal);

    internal static void SetDetailFields(Dictionary<string, object?> row, string names, int start, Action<int, object?> set)
    {
        // Same index mapping as SetFields, reading through DetailValue.
        var fields = names.Split(',');
        for (var index = 0; index < fields.Length; index++)
            set(start + index, DetailValue(row, fields[index]));
    }

    internal static object? LineValue(Dictionary<string, object?> row, string field) =>
        row.GetValueOrDefault(field);

    internal static decimal LineDecimal(Dictionary<string, object?> row, string field) =>
        Convert.ToDecimal(LineValue(row, field) ?? 0, CultureInfo.InvariantCulture);

    internal static int LineInt(Dictionary<string, object?> row, string field) =>
        Convert.ToInt32(LineValue(row, field) ?? 0, CultureInfo.InvariantCulture);

    internal static string LineText(Dictionary<string, object?> row, string field) =>
        Convert.ToString(LineValue(row, field), CultureInfo.InvariantCulture) ?? "";

    internal static Dictionary<string, object?> NewLineRow(string name) => new(StringComparer.Ordinal);

    internal static void SetLineFields(Dictionary<string, object?> row, string names, int start, Action<int, object?> set)
    {
        // Same index mapping as SetFields, reading through LineValue.
        var fields = names.Split(',');
        for (var index = 0; index < fields.Length; index++)
            set(start + index, LineValue(row, fields[index]));
    }
}
