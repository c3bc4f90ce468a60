/*
 * Runs the order editor's server-side commands against the company ERP database: refreshing a
 * draft's line prices, discounts or VAT from material and customer cards, serving material context
 * such as cross-order movements, and building invoice or dispatch conversion drafts from an order.
 * The command and context methods first check that the environment is live and that the command
 * rules hold, then authorize the user for the order kind before opening a company connection.
 * Order movements and conversions read inside serializable transactions through OrderSaveStore,
 * built from a write context for the authorized kind. Batch conversion JSON is mapped into invoice
 * input, and automatic document numbers are re-resolved against the current numbering options
 * before use.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    public OrderEditorService(
        FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        IConfiguration configuration,
        OrderSourceRules? sourceRules = null)
    {
        forms = menu;
        this.identities = identities;
        erpOptions = settings;
        this.configuration = configuration;
        rules = sourceRules;
    }

    /// <summary>
    /// Editing an existing order (OrderId above zero) needs "Duzenle" permission and a new one
    /// "Ekle". The actions "prices", "conditions" and "vat" rebuild each line from ERP data. Any
    /// other action is handed to OrderCommandRules.Apply. The result pairs the resulting draft with
    /// freshly calculated amounts.
    /// </summary>
    internal async Task<object> Command(OrderCommandInput input, CancellationToken ct)
    {
        if (input.Draft is null) throw new ArgumentException("Sipariş taslağı gereklidir.");
        if (Demo) throw new CardRuleException("Örnek ortamda ERP komut verisi bulunmuyor.");
        DemandLive();
        rules.VerifyCommands();
        var access = await Authorize(input.Draft.Kind, ct, input.Draft.OrderId > 0 ? "Duzenle" : "Ekle");
        OrderCalculations.Calculate(input.Draft);
        OrderDraft draft;
        if (input.Action is "prices" or "conditions" or "vat")
        {
            // A refresh needs explicit confirmation and a customer id of zero or more, where zero
            // means no customer. The date year must be 1900 through 9998.
            if (!input.Confirmed || input.CustomerId < 0 || input.Date.Year is < 1900 or >= 9999)
                throw new ArgumentException("Komut tarihi, cari veya onayı geçersiz.");
            using SqlConnection connection = forms.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var reader = new OrderCommandReadStore(connection, forms.SirketNo, access.Access, erpOptions.CommandTimeoutSeconds);
            Dictionary<string, object?>? customer = null;
            // With customer id zero, customer stays null, so conditions and price quotes run
            // without a customer and the payment code falls back to the material card.
            if (input.CustomerId > 0)
            {
                customer = await reader.Customer(input.CustomerId, ct);
                CheckCard(customer, access.Access, true);
            }
            var lines = new List<OrderLineInput>();
            // Cards and condition results are cached per material id, so three lines of the same
            // material read its card and conditions once. Kind, date and customer are fixed for
            // the whole request, so one result per material suffices.
            var cards = new Dictionary<int, Dictionary<string, object?>>();
            var conditions = new Dictionary<int, ErpOrderConditionResult>();
            foreach (var line in input.Draft.Lines)
            {
                if (!cards.TryGetValue(line.MaterialId, out var card))
                {
                    card = await reader.Material(line.MaterialId, ct);
                    CheckCard(card, access.Access, false);
                    cards.Add(line.MaterialId, card);
                }
                var next = line;
                if (input.Action == "vat")
                {
                    // The "vat" action changes only the VAT rate. It comes from card field Kdv for
                    // sales and AlisKdv for any other kind.
                    next = next with { Vat = N(card, input.Draft.Kind == "sales" ? "Kdv" : "AlisKdv") };
                }
                else
                {
                    if (!conditions.TryGetValue(line.MaterialId, out var rules))
                    {
                        rules = await new ErpOrderConditions(connection, forms.SirketNo, erpOptions.CommandTimeoutSeconds, null)
                            .ReadResult(input.Draft.Kind, input.Date, card, customer, ct, false);
                        conditions.Add(line.MaterialId, rules);
                    }
                    // "conditions" replaces the discounts outright. "prices" keeps a line's own
                    // discount wherever the condition rate is not positive: conditions [10, 0]
                    // over line discounts [5, 3] give [10, 3].
                    next = next with
                    {
                        Discounts = input.Action == "conditions"
                            ? rules.Discounts
                            : rules.Discounts.Select((rate, i) => rate > 0m ? rate : line.Discounts[i]).ToArray()
                    };
                    if (input.Action == "prices")
                    {
                        // The line's unit sequence must still exist on the card with the same name
                        // and factor, so a price quoted per factor matches the line's unit.
                        var unit = InvoiceUnits.Read(card).SingleOrDefault(u => u.Sequence == line.UnitSequence)
                            ?? throw new ArgumentException("Kalem birimi malzeme kartında yok.");
                        if (unit.Name != line.Unit || unit.Factor != line.UnitFactor)
                            throw new ArgumentException("Kalem birimi değişmiş; malzemeyi yeniden seçin.");
                        var pricing = new ErpPricingService(connection, forms.SirketNo, erpOptions.CommandTimeoutSeconds, null);
                        var precision = await ErpPricePrecision.Read(connection, "SiparisDetaylari", ct, null);
                        var quote = await pricing.Quote(card, customer, access.Company, input.Draft.Kind, input.Date, line.UnitFactor, precision, ct, ErpPricePurpose.Order, 0);
                        var vat = N(card, input.Draft.Kind == "sales" ? "Kdv" : "AlisKdv");
                        // When the draft is VAT-inclusive the quote is grossed up: a price of 100
                        // at 20 VAT becomes 100 × 1.20 = 120. A currency already on the line is
                        // kept over the quote's default.
                        next = next with
                        {
                            Price = quote.Price * (input.Draft.VatIncluded ? 1m + vat / 100m : 1m),
                            Vat = vat,
                            Currency = next.Currency ?? quote.DefaultCurrency,
                            MaterialVersion = OrderSaveStore.MaterialVersion(card)
                        };
                        // Payment code precedence is the condition's payment, then the customer's
                        // OdemeKodu, then the material card's OdemeKodu.
                        var paymentCode = !string.IsNullOrEmpty(rules.Payment)
                            ? rules.Payment
                            : customer is not null && !string.IsNullOrEmpty(S(customer, "OdemeKodu")) ? S(customer, "OdemeKodu") : S(card, "OdemeKodu");
                        if (!string.IsNullOrEmpty(paymentCode))
                        {
                            var payment = await reader.Payment(paymentCode, ct);
                            // A code with no matching payment record leaves PaymentId as it was.
                            if (payment is not null) next = next with { PaymentId = (int)N(payment, "ID") };
                        }
                        // Because && binds tighter than ||, withholding is copied when the card's
                        // TevfikatVar is true, or, for purchases only, when the card has a
                        // withholding code or a positive purchase numerator or denominator.
                        if (card.GetValueOrDefault("TevfikatVar") is true || input.Draft.Kind == "purchases" &&
                            (!string.IsNullOrWhiteSpace(S(card, "TevkifatKodu")) || N(card, "TevfikatAlisPay") > 0m || N(card, "TevfikatAlisPayda") > 0m))
                        {
                            next = next with
                            {
                                WithholdingPay = N(card, input.Draft.Kind == "sales" ? "TevfikatSatisPay" : "TevfikatAlisPay"),
                                WithholdingDenominator = N(card, input.Draft.Kind == "sales" ? "TevfikatSatisPayda" : "TevfikatAlisPayda"),
                                WithholdingCode = S(card, "TevkifatKodu")
                            };
                        }
                    }
                }
                // Lines with refreshed prices are forced to local pricing with no foreign price, so
                // Price above is always the local amount.
                lines.Add(input.Action == "prices" ? next with { PriceMode = "local", ForeignPrice = null } : next);
            }
            // Only the lines change; the draft's other fields come from the input.
            draft = input.Draft with { Lines = lines.ToArray() };
        }
        else
        {
            draft = OrderCommandRules.Apply(input);
        }
        return new { draft, amounts = OrderCalculations.Calculate(draft) };
    }

    /// <summary>
    /// Only the listed actions are accepted, and material id must be positive. Reading order
    /// movements needs just "Oku" permission, while the other actions need edit or add permission
    /// depending on orderId.
    /// </summary>
    internal async Task<object> CommandContext(string kind, int materialId, string action, int orderId, CancellationToken ct)
    {
        if (materialId <= 0 || orderId < 0 || action is not ("stock" or "sales-prices" or "purchase-prices" or "order-movements" or "costs" or "card-version")) throw new ArgumentException("Sipariş komut bağlamı geçersiz.");
        DemandLive();
        rules.VerifyCommands();
        var access = await Authorize(kind, ct, action == "order-movements" ? "Oku" : orderId > 0 ? "Duzenle" : "Ekle");
        using SqlConnection connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var readStore = new OrderCommandReadStore(connection, forms.SirketNo, access.Access, erpOptions.CommandTimeoutSeconds);
        var card = await readStore.Material(materialId, ct);
        CheckCard(card, access.Access, false);
        // "card-version" returns early with the card's version and units, so a client can detect a
        // changed material card.
        if (action == "card-version") return new { materialCardVersion = OrderSaveStore.MaterialVersion(card), units = InvoiceUnits.Read(card) };
        if (action == "order-movements")
        {
            // Per-kind caches let each kind be authorized and get its write context once, however
            // many candidate orders it has.
            var contexts = new Dictionary<string, OrderEditorContext?>(StringComparer.Ordinal);
            var writeContexts = new Dictionary<string, OrderWriteContext>(StringComparer.Ordinal);
            var items = new List<Dictionary<string, object?>>();
            var candidates = await readStore.Candidates(materialId, ct);
            foreach (var candidate in candidates)
            {
                // Turu 2 maps to sales and 1 to purchases. Candidates of any other type are
                // skipped.
                var mode = N(candidate, "Turu") == 2 ? "sales" : N(candidate, "Turu") == 1 ? "purchases" : "";
                if (mode == "") continue;
                if (!contexts.ContainsKey(mode))
                {
                    // A denied kind is cached as null, so its orders are left out silently instead
                    // of failing the whole list.
                    try { contexts[mode] = await Authorize(mode, ct, "Oku"); }
                    catch (ErpAccessDeniedException) { contexts[mode] = null; }
                }
                var sourceContext = contexts[mode];
                if (sourceContext is null) continue;
                if (!writeContexts.ContainsKey(mode)) writeContexts[mode] = await WriteContext(sourceContext, ct);
                // Each candidate order is read in its own serializable transaction. An access
                // denial while reading rolls it back and drops only that order.
                using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
                try
                {
                    var store = new OrderSaveStore(connection, writeContexts[mode], erpOptions.CommandTimeoutSeconds, VerifyListCommands);
                    var graph = await store.MaterialMovements(transaction, mode, (int)N(candidate, "SiparisId"), materialId, ct);
                    // Only lines whose Fiili is explicitly false are hidden; a null or non-boolean
                    // value counts as visible.
                    var visible = graph.Lines.Where(line => line["Fiili"] is not bool actual || actual);
                    foreach (var line in visible)
                    {
                        var item = new Dictionary<string, object?>(line, StringComparer.Ordinal);
                        // Each line gets its order header's number, date and status and its kind,
                        // so lines from different orders stay distinguishable in one flat list.
                        item["id"] = line["ID"]; item["No"] = graph.Header.GetValueOrDefault("No"); item["Tarih"] = graph.Header.GetValueOrDefault("Tarih"); item["kind"] = mode;
                        item["BelgeDurumu"] = graph.Header.GetValueOrDefault("Durumu"); item["RezerveDurumu"] = OrderReservationStatus.Display(line.GetValueOrDefault("RezerveEdilsin") as bool?);
                        items.Add(item);
                    }
                    // The limit counts items across all candidates read so far. Going past 10,000
                    // throws, so no partial list is ever returned.
                    if (items.Count > 10_000) throw new CardRuleException("Sipariş hareketleri 10.000 satır sınırını aşıyor; kısmi liste verilmedi.");
                    await transaction.CommitAsync(ct);
                }
                catch (ErpAccessDeniedException)
                {
                    await transaction.RollbackAsync(ct);
                }
            }
            // After reading, every kind that was authorized is authorized again, and the earlier
            // and fresh contexts are passed to OperationAuthorityScope.Demand before the rules are
            // checked once more.
            foreach (var entry in contexts.Where(entry => entry.Value is not null))
            {
                var after = await Authorize(entry.Key, ct, "Oku");
                OperationAuthorityScope.Demand(entry.Value!, after);
            }
            rules.Verify(); rules.VerifyCommands();
            return new { items };
        }
        // The remaining actions (stock, prices, costs) are answered by the read store.
        return await readStore.Read(action, materialId, ct);
    }
    /// <summary>
    /// The source order is loaded and turned into a conversion draft inside one serializable
    /// transaction, which is committed only after command rules pass a second time. A loading order
    /// id above zero first ties the conversion to that loading order.
    /// </summary>
    internal async Task<object> ConversionDraft(string kind, int id, string target, InvoiceEditorService documents, CancellationToken ct, bool batch = false, int loadingOrderId = 0, bool skipInactive = false)
    {
        VerifyListCommands();
        var access = await Authorize(kind, ct, "Duzenle");
        using SqlConnection connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (loadingOrderId > 0) await DemandLoadingConversion(connection, transaction, access.Access, loadingOrderId, id, target, ct);
        var context = await WriteContext(access, ct);
        var store = new OrderSaveStore(connection, context, erpOptions.CommandTimeoutSeconds, VerifyListCommands);
        var graph = await store.ConversionGraph(transaction, kind, id, target, ct, batch, loadingOrderId, skipInactive);
        var type = OrderConversionRules.Type(kind, target);
        // The target decides whether dispatch or invoice rules choose if the conversion type needs
        // a salesperson check for the order's customer and salesperson.
        if (OrderConversionRules.Dispatch(target) ? CustomerSalespersonAuthority.Dispatch(type) : CustomerSalespersonAuthority.Invoice(type))
            await CustomerSalespersonAuthority.Demand(connection, transaction, forms.SirketNo, CustomerSalespersonAuthority.Enabled(context.CompanyOptions), (int)N(graph.Header, "CariId"), (int)N(graph.Header, "PlasiyerId"), erpOptions.CommandTimeoutSeconds, ct);
        // With skipInactive, the conversion fails when no line has positive available quantity,
        // positive available main quantity and no cancelled dispatch. The exception carries the
        // skipped lines.
        if (skipInactive && !graph.Lines.Any(line =>
            N(line, "WebAvailableQuantity") > 0m && N(line, "WebAvailableMain") > 0m && line.GetValueOrDefault("KalemSevkIptal") is not true))
            throw new OrderInactiveOnlyException(OrderSaveStore.SkippedInactive(graph));
        var result = await documents.OrderConversionDraft(connection, transaction, kind, target, graph, store.Version(graph), ct, loadingOrderId,
            context.CompanyOptions.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true, skipInactive);
        VerifyListCommands();
        await transaction.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Conversion through a loading order is allowed only to "prepared-invoice", with the "19-2-6"
    /// edit permission. The order must appear among the loading order's documents with BelgeTuru 2
    /// or 3; otherwise access is denied.
    /// </summary>
    private async Task DemandLoadingConversion(SqlConnection connection, SqlTransaction transaction, CustomerAccess access, int loadingId, int orderId, string target, CancellationToken ct)
    {
        if (target != "prepared-invoice" || !await identities.CustomerPermission(forms.AktifKullanici, "Duzenle", ct, "19-2-6")) throw new ErpAccessDeniedException();
        var context = new BankContext(forms.SirketNo, forms.AktifSirket.Id, forms.AktifKullanici.Id, forms.AktifKullanici.DisplayName, access);
        var store = new LoadingOrderStore(connection, context, erpOptions.CommandTimeoutSeconds).UseTransaction(transaction);
        var loading = await store.Graph(loadingId, ct);
        if (!loading.Documents.Any(document => LoadingOrderStore.I(document, "BelgeId") == orderId && LoadingOrderStore.I(document, "BelgeTuru") is 2 or 3))
            throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Maps a batch draft's JSON header and lines into an invoice edit input, always as a sales
    /// document with manual numbering.
    /// </summary>
    internal static OrderConversionInput BatchConversionInput(JsonElement draft, string target)
    {
        var header = draft.GetProperty("header");
        var lines = draft.GetProperty("lines").EnumerateArray().Select(line =>
        {
            int Number(string name) => (int)D(line, name);
            decimal read(string name) => D(line, name);
            // Discount columns Isk1 to Isk6 become a six-element array in order.
            decimal[] discounts = Enumerable.Range(1, 6).Select(i => read($"Isk{i}")).ToArray();
            return new InvoiceLineInput(0, Number("MalzemeId"), S(line, "Brm"), read("Miktar"), read("BrmFiyati"), read("KdvOran"), discounts,
                S(line, "Aciklama"), Number("BrmSira"), read("BrmCarpani"),
                new(Number("ProjeId"), Number("IsTanimId"), Number("ButceId"), S(line, "TevkifatKodu"), read("TevfikatPay"), read("TevfikatPayda"), S(line, "DetayAciklama"),
                    S(line, "Aciklama2"), S(line, "Aciklama3"), S(line, "Aciklama4"), S(line, "Aciklama5"), S(line, "OzelMusteriKodu"), S(line, "GtipKodu"), S(line, "KapCinsi"), Number("MasrafMerkeziId"),
                    InvoiceLineMeasurements.Fields.Where(field => line.TryGetProperty(field, out _))
                        .ToDictionary(field => field, field => line.GetProperty(field).ValueKind == JsonValueKind.Null ? (decimal?)null : read(field)), false, null),
                Currency(line), null, 0, default(InvoiceLotInput?), null, (int?)null, (string?)null,
                new MixedPackageLink(line.TryGetProperty("KarmaKoliKalemi", out var mixed) && mixed.ValueKind == JsonValueKind.True, Number("KarmaKoliId")), (int?)Number("OdemeId"),
                null, null, null);
        }).ToArray();
        var date = header.GetProperty("Tarih").GetDateTime();
        var document = new InvoiceEditInput("sales", 0, "", (int)D(header, "Turu"), S(header, "No"), date, (int)D(header, "CariId"),
            S(header, "BolumKodu"), (int)D(header, "AmbarId"), (int)D(header, "PlasiyerId"), header.GetProperty("Vade").GetDateTime(),
            S(header, "Aciklama"), S(header, "GizliAciklama"), S(header, "BelgeNo"), S(header, "Ozelkod"), S(header, "YetkiKodu"), D(header, "GenelIsk1"),
            false, lines, draft.GetProperty("scope").GetString(), "manual", 0,
            ShippingBranchId: (int?)D(header, "CariSubeId"), Currency: Currency(header));
        var source = JsonSerializer.Deserialize<OrderConversionReference>(draft.GetProperty("orderConversion"), (JsonSerializerOptions?)ConversionInputJson) ?? throw new ArgumentException("Sipariş dönüşüm kaynağı eksik.");
        // The embedded conversion reference must name the same target as the request, or the draft
        // was built for another conversion.
        if (source.Target != target) throw new ArgumentException("Sipariş hedefi uyuşmuyor.");
        // Transport details are set only for loading-order conversions and take the document date
        // as the transport date.
        if (source.LoadingOrderId > 0)
            document = document with { Transport = new InvoiceTransport((int)D(header,"TasiyiciFirmaId"),(int)D(header,"TasiciPersonelId"),S(header,"TasiyiciPlaka"),header.TryGetProperty("YabanciPlaka",out var foreign) && foreign.ValueKind==JsonValueKind.True,date) };
        return new(document, source, date);
    }

    /// <summary>
    /// Manual numbers are kept as entered. Otherwise the current dispatch or document numbering
    /// options are fetched, and the draft's template id and mode must match exactly one of them.
    /// Its preview becomes the document number, and no match fails with "template changed".
    /// </summary>
    internal async Task<OrderConversionInput> RefreshConversionNumber(OrderConversionInput request, InvoiceEditorService documents, CancellationToken ct)
    {
        if (request.Document.NumberingMode == "manual") return request;
        var input = request.Document;
        object v = OrderConversionRules.Dispatch(request.Source.Target)
            ? await documents.DispatchNumbering(input.Kind, input.Type, input.CustomerId, input.Department, ct)
            : await documents.NumberContext(input.Kind, input.Type, input.CustomerId, input.Department, ct);
        // The numbering result is serialized to JSON so its "options" array can be read the same
        // way whichever numbering call produced it.
        var raw = JsonSerializer.SerializeToElement(v, (JsonSerializerOptions?)ConversionInputJson);
        var options = raw.GetProperty("options").EnumerateArray().Select(value => value.Deserialize<ErpNumberOption>((JsonSerializerOptions?)ConversionInputJson)!);
        var selected = options.SingleOrDefault(value => value.Id == input.NumberTemplateId && value.Mode == input.NumberingMode)
            ?? throw new CardRuleException("Belge numara şablonu değişti.");
        return request with { Document = input with { Number = selected.Preview } };
    }

    /// <summary>
    /// The demo environment returns an empty key without reading company map settings.
    /// </summary>
    internal Task<string> BrowserMapKey(CancellationToken ct) => Demo ? Task.FromResult(string.Empty) : ErpMapCompanySettings.Read(forms, erpOptions, ct);
}
