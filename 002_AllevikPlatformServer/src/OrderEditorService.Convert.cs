/*
 * Converts a source order into a dispatch or invoice document inside one serializable transaction.
 * It authorizes the caller, loads the order's conversion graph, and rejects a stale version or a
 * draft whose type, customer, department, warehouse or shipping branch differ from the order. It
 * then enforces salesperson authority where the document type calls for it. Optional batch
 * numbering, hidden-invoice visibility and loading-order transport adjust the draft before
 * InvoiceEditorService saves it on the same connection and transaction. The new document id is
 * read back from the saved result to complete the conversion, link any loading order, and re-check
 * authority before committing.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Server;
internal sealed partial class OrderEditorService
{
    public async Task<object> ConvertAsync(
        string? kind, OrderConversionInput? request, CancellationToken ct,
        bool batch,
        Func<SqlConnection, SqlTransaction, CancellationToken, Task<string>>? numberOverride,
        bool batchHidden,
        InvoiceEditorService documents)
    {
        VerifyListCommands();
        // A source id of zero or below is rejected before any authorization or database work
        // begins.
        if (request!.Source == null || request.Document == null || request.Source.Id <= 0)
        {
            throw new ArgumentException("Sipariş dönüşüm kaynağı gerekli.");
        }
        var access = await Authorize(kind, ct, "Duzenle");
        var write = await WriteContext(access, ct);
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Every read, check and write below runs in this transaction, and an exception before the
        // commit leaves it uncommitted, so disposal rolls all of it back.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        if (request.Source.LoadingOrderId > 0) await DemandLoadingConversion(
            connection, transaction, access.Access, request.Source.LoadingOrderId,
            request.Source.Id, request.Source.Target, ct);
        var store = new OrderSaveStore(connection, write, erpOptions.CommandTimeoutSeconds, VerifyListCommands);
        var graph = await store.ConversionGraph(transaction, kind, request.Source.Id,
            request.Source.Target, ct, batch, request.Source.LoadingOrderId,
            request.Source.SkipInactive);
        var header = graph.Header;
        var draft = request.Document;
        // A version mismatch means the order changed after the form was opened; the 409 status
        // tells the client to reload rather than retry the same input.
        if (store.Version(graph) != request.Source.Version)
        {
            throw new CardRuleException(
                "Kaynak sipariş değişti. Dönüşüm formunu yeniden açın.", 409);
        }
        // The draft must be new (Id 0) and carry no DispatchBilling or Incoming data. A null
        // ShippingBranchId counts as 0, so it matches a header CariSubeId of 0.
        if (draft.Id != 0 || draft.Kind != kind ||
            draft.Type != OrderConversionRules.Type(kind, request.Source.Target) ||
            draft.CustomerId != (int)N(header, "CariId") || draft.Department != S(header, "BolumKodu") ||
            draft.WarehouseId != (int)N(header, "AmbarId") ||
            draft.ShippingBranchId.GetValueOrDefault() != (int)N(header, "CariSubeId") ||
            draft.DispatchBilling != null || draft.Incoming != null)
        {
            throw new ArgumentException(
                "Sipariş dönüşümünde belge türü, cari, bölüm, ambar ve sevk şubesi kaynakla aynı olmalıdır.");
        }
        // The target picks the dispatch or invoice rule for draft.Type, and Demand runs only when
        // that rule returns true.
        if (OrderConversionRules.Dispatch(request.Source.Target)
            ? CustomerSalespersonAuthority.Dispatch(draft.Type)
            : CustomerSalespersonAuthority.Invoice(draft.Type))
        {
            await CustomerSalespersonAuthority.Demand(
                connection, transaction, forms.SirketNo,
                CustomerSalespersonAuthority.Enabled(write.CompanyOptions),
                (int)N(header, "CariId"), (int)N(header, "PlasiyerId"),
                erpOptions.CommandTimeoutSeconds, ct);
        }
        if (numberOverride != null)
        {
            // A custom number is allowed only in batch mode with no loading order and a draft in
            // batch-prefix numbering.
            if (!batch || request.Source.LoadingOrderId != 0 || draft.NumberingMode != "batch-prefix")
            {
                throw new ArgumentException("Özel toplu numara bağlamı geçersiz.");
            }
            // The draft is then saved under the returned number as a manual number with template
            // id 0.
            draft = draft with
            {
                Number = await numberOverride(connection, transaction, ct),
                NumberingMode = "manual",
                NumberTemplateId = 0
            };
            // The request is rebuilt so CompleteConversion receives the renumbered draft.
            request = request with { Document = draft };
        }
        if (batchHidden)
        {
            if (!batch || request.Source.Target != "invoice" ||
                request.Source.LoadingOrderId != 0)
            {
                throw new ArgumentException("Gizli toplu faturalama bağlamı geçersiz.");
            }
        }
        // Visibility is computed only for invoice targets that have no loading order; dispatches
        // and loading-order conversions pass null.
        InvoiceSourceVisibility? visibility = OrderConversionRules.Dispatch(request.Source.Target) ||
            request.Source.LoadingOrderId != 0
            ? null
            : InvoiceSourceVisibility.FromOrder(header.GetValueOrDefault("GizliBelge") as bool?,
                write.CompanyOptions.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true,
                batchHidden);
        if (request.Source.LoadingOrderId > 0)
        {
            var transport = await LoadingOrderTransport.Read(
                connection, transaction, forms.SirketNo,
                request.Source.LoadingOrderId, erpOptions.CommandTimeoutSeconds, ct);
            // The transport comes from the loading order, but the dispatch date keeps the draft's
            // transport date, or falls back to the draft date.
            draft = draft with
            {
                Transport = transport with { DispatchDate = draft.Transport?.DispatchDate ?? draft.Date }
            };
        }
        var createdObject = OrderConversionRules.Dispatch(request.Source.Target)
            ? await documents.DispatchSave(
                new DispatchEditInput(draft, request.DispatchDate), ct,
                sourceSalespersonSynchronization: false,
                connection: connection, transaction: transaction)
            : await documents.Save(draft, ct, false, connection: connection, transaction: transaction, defaultHidden:
                request.Source.LoadingOrderId > 0 ? request.Source.LoadingHidden : null,
                sourceVisibility: visibility);
        // The saved result's type depends on the target, so it is serialized with Web defaults,
        // which use camelCase names, and the id is read from "id".
        var json = JsonSerializer.SerializeToElement(createdObject,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var created = json.GetProperty("id").GetInt32();
        await store.CompleteConversion(transaction, graph, request, created, ct);
        if (request.Source.LoadingOrderId > 0)
        {
            // Links the new document to the loading order and increments the order's invoiced
            // count. ISNULL treats a missing count as 0, so the first conversion stores 1.
            using var links = new SqlCommand(
                "UPDATE dbo.Belgeler SET YuklemeemirId=@loading WHERE BelgeId=@document AND SirketKodu=@company; UPDATE dbo.YuklemeEmirleri SET FaturalanmisSiparisSayisi=ISNULL(FaturalanmisSiparisSayisi,0)+1 WHERE Id=@loading AND SirketKodu=@company",
                connection, transaction)
            { CommandTimeout = erpOptions.CommandTimeoutSeconds };
            links.Parameters.AddWithValue("@loading", request.Source.LoadingOrderId);
            links.Parameters.AddWithValue("@document", created);
            links.Parameters.AddWithValue("@company", forms.SirketNo);
            await links.ExecuteNonQueryAsync(ct);
            await ErpBusinessLog.Write(connection, transaction, erpOptions.CommandTimeoutSeconds,
                forms.SirketNo, forms.AktifKullanici.Id,
                forms.AktifKullanici.DisplayName, 19, 6, request.Source.LoadingOrderId,
                "Yükleme Emri Sipariş Faturalama", false, ct);
        }
        // Authority is read again after all writes, and both the starting and current values go to
        // Demand. A failure there leaves every write uncommitted.
        var current = await Authorize(kind, ct, "Duzenle");
        OperationAuthorityScope.Demand(access, current);
        VerifyListCommands();
        await transaction.CommitAsync(ct);
        return createdObject;
    }
}
