/*
 * Serves order-editor requests: line prices, attachment downloads, automatic linking, batch
 * conversion of sales orders to invoices or dispatches, remembered batch filters, customer
 * blacklist checks and lot planning. Most write paths follow the same sequence: DemandLive,
 * Authorize for the order kind and operation, then WriteContext to build an OrderSaveStore on a
 * fresh company connection from forms. Several stores receive a callback that re-authorizes, so
 * rights are checked again inside the work rather than only at its start. The forms, rules and
 * erpOptions fields are shared by every method, and erpOptions supplies the command timeout for
 * every query.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.IO;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService {
    /// <summary>
    /// forms supplies the company connection, the company number SirketNo and the active user, and
    /// all of these methods depend on it.
    /// </summary>
    FormMenu forms;
    ErpIdentityService identities;
    ErpDatabaseSettings erpOptions;
    Microsoft.Extensions.Configuration.IConfiguration configuration;
    OrderSourceRules rules;
    internal async Task<object> DocumentLinePrice(
        DocumentLinePriceInput input, CancellationToken ct) {
        DemandLive();
        // An existing document (DocumentId above zero) needs the "Duzenle" right, while a new one
        // needs "Ekle".
        var context = await Authorize(input.Kind, ct,
            input.DocumentId > 0 ? "Duzenle" : "Ekle");
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // For a saved document, the header is read inside a short transaction before any price
        // lookup, so anything ReadHeader raises for that document stops the request first.
        if (input.DocumentId > 0) {
            await using var locked = await connection.BeginTransactionAsync(ct)
                as SqlTransaction;
            var store = new OrderSaveStore(connection,
                await WriteContext(context, ct),
                erpOptions.CommandTimeoutSeconds, rules.Verify);
            await store.ReadHeader(locked!, input.Kind, input.DocumentId, ct);
            await locked!.CommitAsync(ct);
        }
        // The numeric argument is 8 when the kind is "sales" and 1 for every other kind.
        return await DocumentLinePrices.Read(connection, forms.SirketNo,
            context.Access, context.Company, erpOptions, input, "SiparisDetaylari",
            input.Kind == "sales" ? 8 : 1, ErpPricePurpose.Delivery, ct);
    }
    internal async Task<IResult> Attachment(string kind, int order, int file,
        CancellationToken ct) {
        // Ids are checked before any authorization or database work, so a zero or negative id
        // never opens a connection.
        if (order <= 0 || file <= 0) throw new ArgumentException(
            "Sipariş ve doküman seçin.");
        DemandLive();
        var access = await Authorize(kind, ct, "Oku", true);
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection
            .BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // The no-op callback means this store runs no rule verification of its own; it is used
        // only to read the header.
        var attachmentStore = new OrderSaveStore(connection,
            await WriteContext(access, ct), erpOptions.CommandTimeoutSeconds, () => { });
        await attachmentStore.ReadHeader(transaction, kind, order, ct);
        // Filtering on both Id and BelgeId means a file id that belongs to another order returns
        // no row, which is reported as access denied instead of not found.
        var rows = await SqlRowReader.Read(connection, transaction,
            "SELECT DosyaAdi,Belge FROM dbo.SiparisDokuman " +
            "WHERE Id=@id AND BelgeId=@order", erpOptions.CommandTimeoutSeconds, ct,
            ("@id", file), ("@order", order));
        var row = rows.SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        var bytes = row.GetValueOrDefault("Belge") as byte[] ?? throw new
            CardRuleException("Dokümanın dosya içeriği bulunamadı.");
        await transaction.CommitAsync(ct);
        // Path.GetFileName keeps only the last segment of the stored name, so any directory parts
        // never reach the download name.
        return Results.File(bytes, "application/octet-stream",
            Path.GetFileName(S(row, "DosyaAdi")));
    }
    async Task<OrderEditorContext> AutoLinkAccess(
        CancellationToken ct) {
        // Two checks run in order. The first is read access on form "2-2-11", and the second is
        // edit access on sales. Only the edit context is returned.
        _ = await Authorize("sales", ct, "Oku", false, "2-2-11");
        return await Authorize("sales", ct, "Duzenle");
    }
    internal async Task<object> AutoLinkOptions(
        CancellationToken ct) {
        // Demo mode skips authorization entirely. The range runs from the first day of the current
        // month to today; on the 17th, From is the 1st of the same month.
        if (!Demo) _ = await AutoLinkAccess(ct);
        var today = DateOnly.FromDateTime(DateTime.Today);
        return new { Demo, From = new DateOnly(today.Year,
            today.Month, 1), To = today };
    }
    internal async Task<object> AutoLink(OrderAutoLinkInput input,
        bool execute, CancellationToken ct) {
        // The input is validated before DemandLive and authorization, so malformed requests fail
        // without touching rights or the database.
        OrderAutoLinkRules.Validate(input);
        DemandLive();
        var access = await AutoLinkAccess(ct);
        var context = await WriteContext(access, ct);
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new OrderSaveStore(connection, context,
            erpOptions.CommandTimeoutSeconds, () => { })
            .AutoLink(input, execute, ct, async () => {
                var latest = await AutoLinkAccess(ct);
                var latestContext = await WriteContext(latest, ct);
                OperationAuthorityScope.Demand(access, latest);
            });
    }
    static void ValidateBatch(int[] ids, string target) {
        // The target must be "invoice" or "dispatch", and the ids must be non-empty, positive and
        // unique. For example, [4,7] passes while [4,4] or [0] throws.
        if (target is not ("invoice" or "dispatch") || ids == null ||
            ids.Length == 0 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new ArgumentException(
                "Toplu sevk/faturalama için farklı alınan siparişler seçin.");
    }
    async Task DemandBatchScope(string scope, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(scope))
            throw new ArgumentException("Kullanıcı/şirket kapsamı gerekli.");
        var access = await Authorize("sales", ct, "Duzenle");
        // The caller's scope must equal the scope of a freshly authorized edit context, so a
        // preview made under another user or company cannot be saved.
        if ((await WriteContext(access, ct)).Scope != scope)
            throw new ErpAccessDeniedException();
    }
    internal async Task<object> SaveBatchConversion(
        OrderBatchSaveInput input, InvoiceEditorService documents,
        CancellationToken ct) {
        if (input == null || input.Items == null || !input.Confirmed ||
            input.Items.Any(item => item == null || item.Source == null ||
            item.Document == null))
            throw new ArgumentException(
                "Önizlemeyi kontrol edip toplu kayıt işlemini onaylayın.");
        // Every item must carry the same SkipInactive choice as the request. A mismatch means the
        // preview is stale.
        if (input.Items.Any(item => item.Source.SkipInactive != input.SkipInactive))
            throw new ArgumentException(
                "Kullanım dışı atlama seçimi değişti. Yeniden önizleyin.");
        var targets = input.Items.Select(item => item.Source.Target).Distinct().ToArray();
        if (targets.Length != 1)
            throw new ArgumentException("Aynı toplu işlemde yalnız bir hedef belge " +
                "türü kullanılabilir.");
        if (input.Items.Any(item => item.Document.NumberingMode == "batch-prefix") &&
            input.Numbering == null)
            throw new ArgumentException("Özel numaralandırma başlangıcı gerekli.");
        // The numbering object is constructed and discarded before any write, so whatever its
        // constructor rejects stops the whole batch.
        if (input.Numbering != null) new Allevik.Platform.Application
            .OrderBatchNumbering(input.Numbering, Array.Empty<string>());
        if (input.Hidden && targets[0] != "invoice")
            throw new ArgumentException("Gizli faturalama yalnız fatura hedefindedir.");
        // This runs after the single-target check, so targets[0] is the only target in the batch.
        ValidateBatch(input.Items.Select(x => x.Source.Id).ToArray(), targets[0]);
        await DemandBatchScope(input.Scope, ct);
        var items = new List<object>();
        // Carries the next custom number across items. Each custom allocation starts its read from
        // the value the previous successful item left behind.
        long? nextCandidate = null;
        foreach (var item in input.Items) {
            ct.ThrowIfCancellationRequested();
            try {
                // Scope is demanded again for each item. If it changes partway through, the
                // remaining items fail one by one and are reported in the item list.
                await DemandBatchScope(input.Scope, ct);
                var custom = item.Document.NumberingMode == "batch-prefix";
                // Custom-numbered items keep their previewed data, while the others get a
                // refreshed document number before conversion.
                var current = custom
                    ? item
                    : await RefreshConversionNumber(item, documents, ct);
                long? allocatedNext = null;
                var id = await ApplyConversion("sales", current, documents, ct, true,
                    custom ? async (connection, transaction, token) => {
                        var numbering = await OrderBatchNumberStore.Read(connection,
                            transaction, forms.SirketNo, item.Source.Target, input.Numbering,
                            erpOptions.CommandTimeoutSeconds, token, nextCandidate);
                        var number = numbering.Next();
                        // After Next, LastValue + 1 becomes the candidate for the following item.
                        // For example, if LastValue is 41, the next item starts from 42.
                        allocatedNext = numbering.LastValue + 1;
                        return number;
                    } : null, input.Hidden);
                // nextCandidate advances only when ApplyConversion returns. A failed item leaves
                // it unchanged for the next item.
                if (allocatedNext.HasValue) nextCandidate = allocatedNext;
                items.Add(new { id = item.Source.Id, ok = true, documentId = id });
            } catch (Exception ex) when (ex is CardRuleException or ArgumentException
                or ErpAccessDeniedException or SqlException) {
                items.Add(new { id = item.Source.Id, ok = false, message = ex switch {
                ErpAccessDeniedException => "Sipariş veya hedef belge için yetkiniz yok.",
                SqlException => "Veritabanı kayıt hatası; bu siparişin işlemi geri alındı.",
                _ => ex.Message } });
            }
        }
        // Results come back in input order, each marked ok with a documentId or with a message.
        return new { items };
    }
    static IReadOnlyList<GridFilter> ValidateBatchFilters(string? filters) =>
        GridFilters.Parse(filters, BatchFilterFields);
    internal async Task<object> BatchFilterOptions(string target, WebPreferencesStore preferences,
        CancellationToken ct) {
        if (target is not ("dispatch" or "invoice")) throw
            new ArgumentException("Toplu işlem hedefi geçersiz.");
        // Demo mode returns fixed defaults and never reads preferences.
        if (Demo) return new { rememberFilters = false, scope = "", filters = "[]" };
        var access = await Authorize("sales", ct, "Oku", true);
        var snapshot = await preferences.Read(ct);
        var remember = access.User.GetValueOrDefault("FormFiltreleriSakla") is true;
        var saved = "[]";
        // A saved value is used only when the user's FormFiltreleriSakla flag is true, the
        // preference store is available, and an entry exists under "order-batch:" plus the target
        // with a "filters" property.
        if (remember && snapshot.Available && snapshot.Values.ReportFilterMemory is { } memory &&
            memory.TryGetValue("order-batch:" + target, out var remembered) &&
            remembered.TryGetProperty("filters", out var value)) {
            saved = value.GetString() ?? "[]";
            var parsed = ValidateBatchFilters(saved);
            // Users whose price and amount fields are hidden, and who are not admin, get the
            // stored filters back without any GenelToplam condition, re-serialized with web JSON
            // defaults.
            if (access.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true
                && !forms.AktifKullanici.Admin)
                saved = JsonSerializer.Serialize(parsed.Where(f => f.Field != "GenelToplam"),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        return new { rememberFilters = remember, available = snapshot.Available,
            scope = snapshot.Scope, filters = saved };
    }
    internal async Task<object> SaveBatchFilters(OrderBatchFilterMemoryInput input,
        WebPreferencesStore preferences, CancellationToken ct) {
        if (input.Target is not ("dispatch" or "invoice")) throw
            new ArgumentException("Toplu işlem hedefi geçersiz.");
        // The filters are parsed before authorization, so malformed filter text is rejected first.
        var parsed = ValidateBatchFilters(input.Filters);
        var access = await Authorize("sales", ct, "Oku", true);
        var snapshot = await preferences.Read(ct);
        if (input.Scope != snapshot.Scope) throw new ErpAccessDeniedException();
        // Users who do not remember filters get remembered=false, and nothing is saved.
        if (access.User.GetValueOrDefault("FormFiltreleriSakla") is not true)
            return new { remembered = false };
        if (!snapshot.Available) throw
            new CardRuleException("Veritabanı güncelleme çalıştırınız.");
        // Unlike BatchFilterOptions, which strips GenelToplam on read, saving such a filter under
        // hidden price fields is refused outright.
        if (access.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true
            && !forms.AktifKullanici.Admin && parsed.Any(f => f.Field == "GenelToplam"))
            throw new ErpAccessDeniedException();
        // The raw filter string is wrapped as {filters}, and this is the shape BatchFilterOptions
        // reads back through TryGetProperty("filters").
        await preferences.SaveReportFilter("order-batch:" + input.Target,
            JsonSerializer.SerializeToElement(new { filters = input.Filters }), ct);
        return new { remembered = true };
    }
    internal async Task<object> Blacklist(string kind, int customerId, CancellationToken ct) {
        // The result is discarded; the call only validates the kind before the customer id is
        // checked.
        _ = OrderDocumentTypes.Get(kind);
        if (customerId <= 0) throw new ArgumentException("Cari seçin.");
        if (Demo) return new { listed = false, reason = "" };
        var context = await Authorize(kind, ct, "Oku");
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var card = (await Rows(connection,
            "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct,
            ("@id", customerId), ("@company", forms.SirketNo))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        var access = context.Access;
        // Unrestricted access skips this check. Otherwise, a non-empty department or authorization
        // code on the customer must appear in the user's sets, and the customer's Turu must not be
        // a hidden type. Empty codes always pass.
        if (!access.Unrestricted && ((!string.IsNullOrEmpty(S(card, "BolumKodu")) &&
            !access.Departments.Contains(S(card, "BolumKodu"))) ||
            (!string.IsNullOrEmpty(S(card, "YetkiKodu")) &&
            !access.Codes.Contains(S(card, "YetkiKodu"))) || access.HiddenTypes.Contains(
            (short)N(card, "Turu")))) throw new ErpAccessDeniedException();
        // A customer with no blacklist row is reported as not listed with an empty reason.
        return (await Rows(connection, "SELECT Listed listed,Reason reason," +
            "GraceUntil graceUntil FROM dbo.WebCustomerBlacklist WHERE " +
            "SirketKodu=@company AND CariId=@id", ct, ("@company", forms.SirketNo), ("@id", customerId)))
            .SingleOrDefault() ?? (object)new { listed = false, reason = "" };
    }
    internal async Task<object> LotPlanning(string kind, int orderId, int lineId,
        OrderLotInput? input, CancellationToken ct) {
        // Lot planning accepts only saved sales orders and lines, so any other kind or a
        // non-positive id is rejected.
        if (kind != "sales" || orderId <= 0 || lineId <= 0)
            throw new ArgumentException(
                "Kesim lot planlaması yalnız kaydedilmiş alınan sipariş ve kalemlerinde kullanılabilir.");
        DemandLive(); rules.VerifyCommands();
        var access = await Authorize(kind, ct, "Duzenle");
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new OrderSaveStore(connection, await
            WriteContext(access, ct), erpOptions.CommandTimeoutSeconds, () => {
                rules.Verify(); rules.VerifyCommands();
            });
        // A null input means a read. Otherwise the plan is saved, and edit rights are
        // re-authorized during the save and compared with the original access.
        if (input == null) return await store.LotPlanning(orderId, lineId, ct);
        return await store.SaveLotPlanning(orderId, lineId, input, ct, async () => {
            var latest = await Authorize(kind, ct, "Duzenle");
            OperationAuthorityScope.Demand(access, latest); });
    }
}
