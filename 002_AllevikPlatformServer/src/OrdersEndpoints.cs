/*
 * Exposes the order editor as an HTTP API under /api/orders and defines the small records that
 * several routes bind from their JSON bodies. Every route is a minimal-API lambda that gathers
 * route and query values, gets OrderEditorService from dependency injection (some routes also get
 * InvoiceEditorService, WebPreferencesStore or IErpEditionLicense), and passes its call through
 * Result. Result turns the returned value into a 200 answer and the service's exceptions into
 * error answers. Optional query values arrive as nullable types and are replaced with 0, "" or
 * false before the service is called.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// JSON body of POST /batch/preview. Scope, Numbering, Hidden and SkipInactive have defaults, so a
/// caller that builds the record without them gets "", null, false and false.
/// </summary>
internal sealed record OrderBatchPreviewInput(
    int[] Ids,
    string Target,
    string Scope = "",
    OrderBatchNumberingOptions? Numbering = null,
    bool Hidden = false,
    bool SkipInactive = false);

/// <summary>
/// JSON body of POST /batch/save. Each item uses the same OrderConversionInput type as the
/// single-order /convert route, and Confirmed is false unless given.
/// </summary>
internal sealed record OrderBatchSaveInput(
    OrderConversionInput[] Items,
    bool Confirmed = false,
    string Scope = "",
    OrderBatchNumberingOptions? Numbering = null,
    bool Hidden = false,
    bool SkipInactive = false);

/// <summary>
/// JSON body of POST /batch/filters; Filters may be null, unlike Target and Scope.
/// </summary>
internal sealed record OrderBatchFilterMemoryInput(
    string Target,
    string Scope,
    string? Filters);

/// <summary>
/// The customer-movement money fields that are removed from each row before it is sent.
/// </summary>
internal static class CustomerOrderMovementFields
{
    /// <summary>
    /// Eighteen field names. Matching uses each row dictionary's own key comparer, so with the
    /// default comparer a key that differs only in letter case is kept.
    /// </summary>
    internal static readonly string[] Money =
    [
        "BrmFiyati", "Brut", "Net", "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6", "Isk7",
        "NetAnaBrmFiyat", "NetBrmFiyat", "GenelTutar", "EkKdv", "Kdv", "KdvOran",
        "DovizBirimFiyat", "DovizGenelTutar"
    ];

    //Removes the money fields from EVERY row object (by reference).
    internal static void Redact(IEnumerable<Dictionary<string, object?>> rows)
    {
        // The sequence is walked once and each dictionary is changed in place, so the caller's own
        // row objects lose the fields; an empty sequence does nothing.
        foreach (Dictionary<string, object?> row in rows)
        {
            foreach (string field in Money)
            {
                // Remove returns false for a key that is absent, so a row that lacks some of these
                // fields is left as it is and nothing throws.
                row.Remove(field);
            }
        }
    }
}

/// <summary>
/// Groups the editor's mode and customer access with the company and user, which are held as loose
/// key/value dictionaries rather than typed records.
/// </summary>
internal sealed record OrderEditorContext(
    OrderMode Mode,
    CustomerAccess Access,
    Dictionary<string, object?> Company,
    Dictionary<string, object?> User);

/// <summary>The link-audit log filter.</summary>
internal sealed record OrderLinkAuditFilter(DateTime From, DateTime To, int Type = 0, int Status = 0);

/// <summary>
/// JSON body of the pre-shipment control route; it carries only the scope string.
/// </summary>
internal sealed record OrderPreShipmentControlInput(string Scope);

/// <summary>
/// The order editor's routes: {kind} is "sales" (2-2-3) or "purchases" (3-2-3); the link audit is
/// menu item 2-2-18. Each route hands on to OrderEditorService, which checks the kind, the rights
/// and demo mode itself.
/// </summary>
internal static class OrdersEndpoints
{
    /// <summary>
    /// Must run during startup, before the app starts serving. Routing ranks literal segments above
    /// parameters, not by registration order, so GET /api/orders/auto-link reaches AutoLinkOptions
    /// rather than List with kind "auto-link".
    /// </summary>
    internal static void Map(WebApplication app)
    {
        var o = app.MapGroup("/api/orders");
        // [AsParameters] fills OrderRequest's properties from the query string. The service call
        // must return a Task, because Result awaits it.
        o.MapGet("/{kind}", (string kind, [AsParameters] OrderRequest request, OrderEditorService s, CancellationToken ct) => Result(() => s.List(kind, request, ct)));
        o.MapGet("/{kind}/open", (string kind, OrderEditorService s, CancellationToken ct) => Result(() => s.Open(kind, ct)));
        o.MapGet("/{kind}/permissions", (string kind, OrderEditorService s, CancellationToken ct) => Result(() => s.Permissions(kind, ct)));
        // A request without orderId reaches the service as order 0.
        o.MapGet("/{kind}/references", (string kind, int? orderId, OrderEditorService s, CancellationToken ct) => Result(() => s.References(kind, ct, orderId ?? 0)));
        // The :int constraint means a non-numeric customer segment matches no route at all,
        // instead of reaching the service as a bad value.
        o.MapGet("/{kind}/customers/{customerId:int}", (string kind, int customerId, bool? automatic, OrderEditorService s, CancellationToken ct) => Result(() => s.CustomerHeader(kind, customerId, automatic ?? false, ct)));
        o.MapGet("/{kind}/customers/{customerId:int}/blacklist", (string kind, int customerId, OrderEditorService s, CancellationToken ct) => Result(() => s.Blacklist(kind, customerId, ct)));
        o.MapGet("/{kind}/lookup/{target}", (string kind, string target, string? search, int? orderId, OrderEditorService s, CancellationToken ct) => Result(() => s.Lookup(kind, target, search, ct, orderId ?? 0)));
        // date is a non-nullable query value, so a request without it is refused by parameter
        // binding before Result or the service runs.
        o.MapGet("/{kind}/materials/{id:int}", (string kind, int id, int? customerId, DateTime date, int? orderId, OrderEditorService s, CancellationToken ct) => Result(() => s.Material(kind, id, customerId ?? 0, date, ct, orderId ?? 0)));
        o.MapGet("/{kind}/material-selection/{target}", (string kind, string target, string? search, int? order, OrderEditorService s, CancellationToken ct) => Result(() => s.MaterialSelection(kind, target, search, order ?? 0, ct)));
        o.MapGet("/{kind}/special-lines/{target}", (string kind, string target, int material, string? search, int? order, OrderEditorService s, CancellationToken ct) => Result(() => s.SpecialLineLookup(kind, target, material, search!, order ?? 0, ct)));
        o.MapGet("/{kind}/trade/{target}", (string kind, string target, string? search, int? order, int? id, OrderEditorService s, CancellationToken ct) => Result(() => s.TradeLookup(kind, target, search!, order ?? 0, id ?? 0, ct)));
        o.MapGet("/{kind}/numbers", (string kind, string? department, int? id, OrderEditorService s, CancellationToken ct) => Result(() => s.Numbers(kind, department ?? "", ct, id ?? 0)));
        // currency and date are both required in the query string, while orderId falls back to 0.
        o.MapGet("/{kind}/currency-rate", (string kind, int currency, DateTime date, int? orderId, OrderEditorService s, CancellationToken ct) => Result(() => s.CurrencyRate(kind, currency, date, orderId ?? 0, ct)));
        // materialId must be present in the query string, while the action comes from the path.
        o.MapGet("/{kind}/command-context/{action}", (string kind, string action, int materialId, int? orderId, OrderEditorService s, CancellationToken ct) => Result(() => s.CommandContext(kind, materialId, action, orderId ?? 0, ct)));
        // InvoiceEditorService is resolved for each request and handed to the service along with
        // the fixed literal arguments.
        o.MapPost("/{kind}/convert", (string kind, OrderConversionInput input, OrderEditorService s, InvoiceEditorService documents, CancellationToken ct) => Result(() => s.ConvertAsync(kind, input, ct, false, null, false, documents)));
        // Literal routes such as /{kind}/open outrank this one, so only a numeric second segment,
        // for example /sales/123, arrives here. A missing operation is passed as "".
        o.MapGet("/{kind}/{id:int}", (string kind, int id, string? operation, bool? mobileApproval, OrderEditorService s, CancellationToken ct) => Result(() => s.Existing(kind, id, operation ?? "", ct, mobileApproval ?? false)));
        o.MapGet("/{kind}/{id:int}/actions/{action}", (string kind, int id, string action, OrderEditorService s, CancellationToken ct) => Result(() => s.ActionPreview(kind, id, action, ct)));
        o.MapPost("/{kind}/{id:int}/actions/{action}", (string kind, int id, string action, OrderActionInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.ApplyAction(kind, id, action, input, ct)));
        // The GET and POST forms share ListCommand; the GET form passes no input.
        o.MapGet("/{kind}/{id:int}/commands/{action}", (string kind, int id, string action, OrderEditorService s, CancellationToken ct) => Result(() => s.ListCommand(kind, id, action, null, ct)));
        o.MapPost("/{kind}/{id:int}/commands/{action}", (string kind, int id, string action, OrderListCommandInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.ListCommand(kind, id, action, input, ct)));
        // As with commands, GET reads the workflow step without a body and POST sends
        // OrderWorkflowInput to the same method.
        o.MapGet("/{kind}/{id:int}/workflow/{action}", (string kind, int id, string action, OrderEditorService s, CancellationToken ct) => Result(() => s.Workflow(kind, id, action, null!, ct)));
        o.MapPost("/{kind}/{id:int}/workflow/{action}", (string kind, int id, string action, OrderWorkflowInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.Workflow(kind, id, action, input, ct)));
        // The edition license is injected and passed through, so the service receives it for the
        // location update.
        o.MapPost("/{kind}/{id:int}/location", (string kind, int id, OrderLocationInput input, OrderEditorService s, IErpEditionLicense edition, CancellationToken ct) => Result(() => s.Location(kind, id, input, edition, ct)));
        o.MapGet("/{kind}/{id:int}/invoices", (string kind, int id, OrderEditorService s, CancellationToken ct) => Result(() => s.LinkedInvoices(kind, id, ct)));
        o.MapPost("/{kind}/{id:int}/metadata", (string kind, int id, OrderMetadataInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.Metadata(kind, id, input, ct)));
        o.MapPost("/{kind}/{id:int}/pre-shipment-control", (string kind, int id, OrderPreShipmentControlInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.PreShipmentControl(kind, id, input, ct)));
        // Without the optional query values, loadingOrderId is 0 and skipInactive is false.
        o.MapGet("/{kind}/{id:int}/conversion/{target}", (string kind, int id, string target, int? loadingOrderId, bool? skipInactive, OrderEditorService s, InvoiceEditorService documents, CancellationToken ct) =>
            Result(() => s.ConversionDraft(kind, id, target, documents, ct, false, loadingOrderId ?? 0, skipInactive ?? false)));
        o.MapGet("/{kind}/{id:int}/attachments/{file:int}", (string kind, int id, int file, OrderEditorService s, CancellationToken ct) => Result(() => s.Attachment(kind, id, file, ct)));
        // GET passes null input and POST passes the posted lot input, both to LotPlanning.
        o.MapGet("/{kind}/{id:int}/lines/{lineId:int}/lots", (string kind, int id, int lineId, OrderEditorService s, CancellationToken ct) => Result(() => s.LotPlanning(kind, id, lineId, null, ct)));
        o.MapPost("/{kind}/{id:int}/lines/{lineId:int}/lots", (string kind, int id, int lineId, OrderLotInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.LotPlanning(kind, id, lineId, input, ct)));
        // From here on, routes sit directly under the group without {kind}, so any kind they need
        // must come from the request body.
        o.MapPost("/calculate", (OrderDraft input, OrderEditorService s, CancellationToken ct) => Result(() => s.Calculate(input, ct)));
        o.MapPost("/command", (OrderCommandInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.Command(input, ct)));
        o.MapPost("/save", (OrderSaveInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        o.MapPost("/line-price", (DocumentLinePriceInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.DocumentLinePrice(input, ct)));
        o.MapPost("/link-audit", (OrderLinkAuditFilter input, OrderEditorService s, CancellationToken ct) => Result(() => s.LinkAudit(input, ct)));
        o.MapPost("/maintenance", (OrderMaintenanceInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.Maintenance(input, ct)));
        o.MapGet("/auto-link", (OrderEditorService s, CancellationToken ct) => Result(() => s.AutoLinkOptions(ct)));
        // Preview and apply take the same input and differ only in the flag passed to AutoLink:
        // false here, true on the next route.
        o.MapPost("/auto-link/preview", (OrderAutoLinkInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.AutoLink(input, false, ct)));
        o.MapPost("/auto-link/apply", (OrderAutoLinkInput input, OrderEditorService s, CancellationToken ct) => Result(() => s.AutoLink(input, true, ct)));
        // Both batch routes also receive InvoiceEditorService, as single-order conversion does.
        o.MapPost("/batch/preview", (OrderBatchPreviewInput input, OrderEditorService s, InvoiceEditorService documents, CancellationToken ct) => Result(() => s.BatchPreview(input, documents, ct)));
        o.MapPost("/batch/save", (OrderBatchSaveInput input, OrderEditorService s, InvoiceEditorService documents, CancellationToken ct) => Result(() => s.SaveBatchConversion(input, documents, ct)));
        // WebPreferencesStore is injected so the service can read stored filter choices for the
        // target; the POST route below saves them.
        o.MapGet("/batch/filters/{target}", (string target, OrderEditorService s, WebPreferencesStore preferences, CancellationToken ct) => Result(() => s.BatchFilterOptions(target, preferences, ct)));
        o.MapPost("/batch/filters", (OrderBatchFilterMemoryInput input, OrderEditorService s, WebPreferencesStore preferences, CancellationToken ct) => Result(() => s.SaveBatchFilters(input, preferences, ct)));
        // The key is wrapped in an anonymous object, so the answer is a JSON object with a key
        // property rather than a bare string.
        o.MapGet("/map-key", (OrderEditorService s, CancellationToken ct) => Result(async () => new { key = await s.BrowserMapKey(ct) }));
        o.MapGet("/bottleneck", (OrderEditorService s, CancellationToken ct) => Result(() => s.Bottleneck(ct)));
    }

    /// <summary>
    /// The service's refusals as answers: ArgumentException 400, CardRuleException its own status,
    /// a missing right 403. A handler's own IResult (a file) is returned as it is.
    /// </summary>
    static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        // The call runs inside the try, so an exception thrown before the task is returned is
        // caught too. ArgumentException also covers its subclasses, such as ArgumentNullException.
        // The SQL filter for errors 207 and 208 comes before the general SqlException case, and
        // any other exception, including cancellation, is not caught here.
        try { var value = await action(); return value as IResult ?? Results.Ok(value); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Sipariş veya bağlı kayıtlar için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) when (e.Number is 207 or 208) { return Results.Problem(title: "Veritabanı güncelleme çalıştırınız.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Results.Problem(title: $"Sipariş işlemi tamamlanamadı (SQL {e.Number}).", statusCode: 503); }
    }
}
