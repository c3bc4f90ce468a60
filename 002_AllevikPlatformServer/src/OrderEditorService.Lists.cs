using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// The order list under the kind's read right: the order scope the link audit reads with, and
    /// hidden orders only for admins or users with the hidden-document right. Demo lists nothing.
    /// </summary>
    internal async Task<object> List(string kind, OrderRequest request, CancellationToken ct)
    {
        var mode = OrderDocumentTypes.Get(kind);
        OrderListStore.Validate(request);
        if (Demo) return new { items = Array.Empty<object>(), total = 0, demo = true };
        var (_, scope) = await ReadScope(kind, ct);
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new OrderListStore(connection, forms.SirketNo, erpOptions.CommandTimeoutSeconds).Read(mode, request, scope, ct);
    }

    /// <summary>
    /// The kind's read right and the list's order scope over "b". restrictedRead lets in users
    /// whose amounts are hidden, as the link audit does; the pending-order console
    /// (ShipmentPlanningService) reads sales orders so.
    /// </summary>
    internal async Task<(OrderEditorContext Context, string Scope)> ReadScope(string kind, CancellationToken ct, bool restrictedRead = false)
    {
        var context = await Authorize(kind, ct, "Oku", restrictedRead);
        // OrderScope only writes SQL text, so the store needs no connection.
        var scope = new OrderAnalysisStore(null!, forms.SirketNo, erpOptions.CommandTimeoutSeconds, context.Access, forms.AktifKullanici.Id,
            context.Company.GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true,
            context.Company.GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true).OrderScope();
        if (context.User.GetValueOrDefault("AdminYetki") is not true && context.User.GetValueOrDefault("GizliBelgeKullanimi") is not true)
            scope += " AND ISNULL(b.GizliBelge,0)=0";
        return (context, scope);
    }

    /// <summary>
    /// Previews a batch conversion of sales orders: per order its conversion draft, as the item
    /// SaveBatchConversion takes, and its pre-shipment control. The request is checked as the save
    /// checks it; an order that fails is reported in its item and the others go on.
    /// </summary>
    internal async Task<object> BatchPreview(OrderBatchPreviewInput input, InvoiceEditorService documents, CancellationToken ct)
    {
        ValidateBatch(input.Ids, input.Target);
        if (input.Hidden && input.Target != "invoice")
            throw new ArgumentException("Gizli faturalama yalnız fatura hedefindedir.");
        if (input.Numbering != null) _ = new OrderBatchNumbering(input.Numbering, Array.Empty<string>());
        await DemandBatchScope(input.Scope, ct);
        var items = new List<object>();
        foreach (var id in input.Ids)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var draft = JsonSerializer.SerializeToElement(await ConversionDraft("sales", id, input.Target, documents, ct, true,
                    skipInactive: input.SkipInactive), ConversionInputJson);
                var control = await PreShipmentControl("sales", id, new(input.Scope), ct, batch: true);
                items.Add(new { id, ok = true, item = BatchItem(draft, input.Target, input.Numbering), skipped = draft.GetProperty("skipped"), control });
            }
            catch (Exception ex) when (ex is CardRuleException or ArgumentException or ErpAccessDeniedException or SqlException)
            {
                items.Add(new { id, ok = false, message = ex switch {
                    ErpAccessDeniedException => "Sipariş veya hedef belge için yetkiniz yok.",
                    SqlException => "Veritabanı okuma hatası; bu sipariş önizlenemedi.",
                    _ => ex.Message } });
            }
        }
        return new { items };
    }

    /// <summary>A previewed draft as a batch item; with batch numbering it is numbered by the batch prefix.</summary>
    internal static OrderConversionInput BatchItem(JsonElement draft, string target, OrderBatchNumberingOptions? numbering)
    {
        var item = BatchConversionInput(draft, target);
        return numbering == null ? item : item with { Document = item.Document with { NumberingMode = "batch-prefix" } };
    }

    /// <summary>
    /// The order bottleneck analysis over the open sales orders and the purchase orders feeding
    /// them, under both kinds' read rights and the sales order scope.
    /// </summary>
    internal async Task<object> Bottleneck(CancellationToken ct)
    {
        if (Demo) return new { items = Array.Empty<SiparisDarbogazSatir>(), demo = true };
        var context = await Authorize("sales", ct, "Oku");
        _ = await Authorize("purchases", ct, "Oku");
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var snapshot = await new OrderBottleneckStore(connection, forms.SirketNo, erpOptions.CommandTimeoutSeconds, context.Access, forms.AktifKullanici.Id,
            context.Company.GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true,
            context.Company.GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true).Read(ct);
        return new { items = OrderBottleneckRules.Calculate(snapshot) };
    }
}
