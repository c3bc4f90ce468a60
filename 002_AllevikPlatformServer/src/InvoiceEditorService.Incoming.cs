using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A received e-dispatch (Reference, at the version its options were read) saved as the receipt Document.</summary>
internal sealed record IncomingDispatchPrepareInput(IncomingDispatchReference Reference, InvoiceEditInput Document);

internal sealed partial class InvoiceEditorService
{
    static readonly string IncomingProgram = DispatchDocumentTypes.Program("purchases");

    async Task<(Dictionary<string, object?> Row, IncomingDispatchDocument Document, string Version)> Incoming(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Gelen e-irsaliye seçin.");
        var row = (await Rows(c, t, "SELECT * FROM dbo.EIrsaliyelerGelen WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var xml = row.GetValueOrDefault("XmlUbl") as byte[] is { Length: > 0 } bytes ? bytes : throw new CardRuleException("Gelen e-irsaliyenin UBL arşivi yok.", 409);
        var document = IncomingDispatchUbl.Parse(xml, S(row, "IrsaliyeNo"), S(row, "UUID") is { Length: > 0 } uuid ? uuid : null);
        var version = AccountingVoucherStore.Version(row.Where(p => p.Key != "Okundu").ToDictionary(p => p.Key, p => p.Value));
        return (row, document, version);
    }

    /// <summary>
    /// The receipt draft of a received e-dispatch: the sender's customer card (by tax number),
    /// each line's material by the sender's code (mapping, code, barcode or manufacturer code; 0
    /// when none matches), at the dispatch's date. Type is 11 (purchase) unless 13 (sales return)
    /// is asked. An e-dispatch already registered is refused.
    /// </summary>
    internal async Task<object> IncomingDispatchOptions(int id, int type, CancellationToken ct)
    {
        if (type is not (0 or 11 or 13)) throw new ArgumentException("İrsaliye türü geçersiz.");
        DemandLive();
        var access = await Authorize(IncomingProgram, "Ekle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var (row, document, version) = await Incoming(c, null, id, ct);
        var store = new IncomingDispatchStore(settings, menu.SirketNo!);
        if (row.GetValueOrDefault("Kaydedildi") is true || (await store.FindRegistered(c, row, ct)).Count > 0)
            throw new CardRuleException("Bu gelen e-irsaliye ERP'ye zaten kaydedilmiş.", 409);
        var customers = await Rows(c, null, "SELECT TOP(2) * FROM dbo.Cariler WHERE SirketKodu=@company AND @tax<>N'' AND (VergiNo=@tax OR TckNo=@tax) ORDER BY CariId", ct,
            ("@company", menu.SirketNo), ("@tax", document.SupplierTaxId));
        if (customers.Count > 1) throw new CardRuleException("Gönderen vergi numarası birden fazla cari kartında kayıtlı.", 409);
        var customer = customers.SingleOrDefault();
        if (customer != null) Scope(customer, access);
        var customerId = customer is null ? 0 : (int)N(customer, "CariId");
        var lines = new List<object>();
        foreach (var line in document.Lines)
        {
            var material = customerId == 0 ? null : await store.Match(c, customerId, line.Code, ct);
            lines.Add(new
            {
                line.Number, line.Code, line.Name, line.Description, line.Unit, line.Quantity, line.Price, line.Currency,
                materialId = material is null ? 0 : (int)N(material, "MalzemeId"), materialCode = material is null ? "" : S(material, "Kodu"),
                units = material is null ? [] : InvoiceUnits.Read(material)
            });
        }
        return new
        {
            reference = new IncomingDispatchReference(id, version), type = type == 0 ? 11 : type, number = document.Number, date = document.Date,
            customerId, customerName = customer is null ? document.SupplierName : S(customer, "Adi"), lines
        };
    }

    /// <summary>The received e-dispatch as HTML; the first view marks it read.</summary>
    internal async Task<string> PreviewIncomingDispatch(int id, CancellationToken ct)
    {
        DemandLive();
        var access = await Authorize(IncomingProgram, "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var (row, _, _) = await Incoming(c, t, id, ct);
        await new IncomingDispatchStore(settings, menu.SirketNo!).MarkRead(c, t, id, access.User, ct);
        await t.CommitAsync(ct);
        return DispatchElectronicViewer.Render((byte[])row["XmlUbl"]!, S(row, "IrsaliyeNo"));
    }

    /// <summary>
    /// Saves the receipt of a received e-dispatch at the version its options were read: the
    /// receipt keeps the e-dispatch's number, date and lines (IncomingDispatchRules), the sender
    /// codes are remembered for the customer and the archive row is marked registered, all in one
    /// transaction.
    /// </summary>
    internal async Task<object> PrepareIncomingDispatch(IncomingDispatchPrepareInput input, CancellationToken ct)
    {
        if (input?.Reference is null || input.Document is null || input.Document.Kind != "purchases")
            throw new ArgumentException("Gelen e-irsaliye kaydı geçersiz.");
        DemandLive();
        var access = await Authorize(IncomingProgram, "Ekle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var (row, document, version) = await Incoming(c, t, input.Reference.Id, ct);
        if (version != input.Reference.Version || row.GetValueOrDefault("Kaydedildi") is true)
            throw new CardRuleException("Gelen e-irsaliye değişti veya kaydedildi. Yeniden açın.", 409);
        IncomingDispatchRules.ValidateTransfer(document, input.Document, document.Date.Date);
        var saved = await DispatchSave(new DispatchEditInput(input.Document, input.Document.Date), ct, true, c, t);
        await new IncomingDispatchStore(settings, menu.SirketNo!).Complete(c, t, input.Reference, document, input.Document, ((DocumentSaved)saved).Id, access.User, ct);
        await t.CommitAsync(ct);
        return saved;
    }
}
