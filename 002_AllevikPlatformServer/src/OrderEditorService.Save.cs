/*
 * These members back an order editor: they look up a material with its price quote, compute order
 * totals, save orders directly or from an import, and list number series, currency rates, a
 * customer's order movements and foreign trade references. Most live operations first authorize
 * the document kind, using "Ekle" for a new order, "Duzenle" for an existing one and "Oku" for
 * reading. They then open a company connection from forms and delegate to readers and stores.
 * Saves go through OrderSaveStore with a callback that re-runs authorization and requires it to
 * match what was captured at the start. Demo mode returns sample data, or refuses imports and
 * fiscal writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// Builds the editor payload for adding one material line: card fields, units, tax rate, price
    /// scale, a quoted price for the first unit, and any mixed-package components. A customerId of
    /// 0 means no customer, and the quote then gets a null customer.
    /// </summary>
    internal async Task<object> Material(string kind, int id, int customerId, DateTime date, CancellationToken ct, int orderId = 0)
    {
        // Called only for its effect on the kind; the return value is discarded.
        OrderDocumentTypes.Get(kind);
        // Valid input means a positive material id, a non-negative customer id and a year from
        // 1900 to 9998.
        if (id <= 0 || customerId < 0 || date.Year < 1900 || date.Year >= 9999)
        {
            throw new ArgumentException("Malzeme fiyat bağlamı geçersiz.");
        }
        // Demo mode answers with a fixed sample before any authorization or database access.
        if (Demo)
        {
            return new
            {
                id,
                code = "DEMO-M001",
                name = "Örnek malzeme",
                units = new[] { new InvoiceUnit(1, "ADET", 1), new InvoiceUnit(2, "KOLİ", 12) },
                tax = 20m,
                priceScale = 5,
                price = new { value = 100m, source = "Örnek fiyat" },
                measurements = new decimal[6]
            };
        }
        // A positive orderId means an existing order is being edited, so "Duzenle" is required;
        // otherwise "Ekle".
        var context = orderId > 0
            ? await Authorize(kind, ct, "Duzenle")
            : await Authorize(kind, ct, "Ekle");
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Materials whose Turu is 5 are excluded, and a null Turu counts as 0. The company filter
        // means a card from another company yields no row.
        var rows = await Rows(
            connection,
            "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND ISNULL(Turu,0)<>5",
            ct,
            ("@id", id),
            ("@company", forms.SirketNo));
        // A missing or filtered-out card is reported as access denied, not as not found.
        // SingleOrDefault also throws if more than one row matches.
        var material = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        CheckCard(material, context.Access, false);
        Dictionary<string, object> customer = null;
        if (customerId > 0)
        {
            var customers = await Rows(
                connection,
                "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
                ct,
                ("@id", customerId),
                ("@company", forms.SirketNo));
            customer = customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            CheckCard(customer, context.Access, true);
        }
        // At least one unit is required, because the quote below is priced with the first unit's
        // factor.
        var units = InvoiceUnits.Read(material);
        if (units.Length == 0)
        {
            throw new ArgumentException("Malzemenin geçerli birimi yok.");
        }
        // The decimal precision read for "SiparisDetaylari" feeds the quote and is also returned
        // to the client.
        var priceScale = await ErpPricePrecision.Read(connection, "SiparisDetaylari", ct);
        var price = await new ErpPricingService(
                connection,
                forms.SirketNo,
                erpOptions.CommandTimeoutSeconds)
            .Quote(
                material,
                customer,
                context.Company,
                kind,
                date,
                units[0].Factor,
                priceScale,
                ct,
                ErpPricePurpose.DocumentLine);
        // Only a boolean true in TeknikServisTakipli marks a mixed package; null or any other type
        // gives false.
        var mixedPackage = material.GetValueOrDefault("TeknikServisTakipli") is bool detail && detail;
        // The loader callback reads each child card with the same company filter but without the
        // Turu<>5 exclusion. It checks every child with CheckCard, and a missing child throws
        // access denied, which aborts the whole lookup.
        var components = await DocumentMixedPackageStore.Components(
            connection,
            null,
            forms.SirketNo,
            material,
            erpOptions.CommandTimeoutSeconds,
            async childId =>
            {
                var childRows = await Rows(
                    connection,
                    "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",
                    ct,
                    ("@id", childId),
                    ("@company", forms.SirketNo));
                var child = childRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                CheckCard(child, context.Access, false);
                return child;
            },
            child => new { id = (int)N(child, "MalzemeId") },
            ct,
            false);
        // The tax column depends on kind: "sales" reads Kdv and any other kind reads AlisKdv.
        return new
        {
            mixedPackage,
            components,
            turu = (int)N(material, "Turu"),
            id,
            version = OrderSaveStore.MaterialVersion(material),
            code = S(material, "Kodu"),
            name = S(material, "Adi"),
            units,
            tax = N(material, kind == "sales" ? "Kdv" : "AlisKdv"),
            priceScale,
            price,
            measurementDefaults = DocumentMeasurementReader.Defaults(material),
            measurements = new decimal[6]
        };
    }

    /// <summary>
    /// Computes order amounts from a draft. Outside demo mode it authorizes first and, when any
    /// line is measured, replaces those lines with values applied from their materials' measurement
    /// cards before calculating.
    /// </summary>
    internal async Task<OrderAmounts> Calculate(OrderDraft input, CancellationToken ct)
    {
        if (!Demo)
        {
            var context = await Authorize(input.Kind, ct, input.OrderId > 0 ? "Duzenle" : "Ekle");
            // A connection is opened only when at least one measured line exists.
            if (input.Lines.Any(Measured))
            {
                using var connection = forms.SirketBaglantisiOlustur();
                await connection.OpenAsync(ct);
                var cards = await DocumentMeasurementReader.Read(
                    connection,
                    null,
                    forms.SirketNo,
                    context.Access,
                    input.Lines.Where(Measured).Select(row => row.MaterialId),
                    erpOptions.CommandTimeoutSeconds,
                    ct);
                // The with-expression yields a new draft. Unmeasured rows pass through unchanged,
                // and line order is kept.
                input = input with
                {
                    Lines = input.Lines.Select(row => Measured(row)
                        ? DocumentMeasurementReader.Apply(row, cards)
                        : row).ToArray()
                };
            }
        }
        var result = OrderCalculations.Calculate(input);
        // Only per-line amounts are zeroed here, for lines whose index is above 15000. With 15003
        // lines, indexes 15001 and 15002 get zero Net, Tax, Total and ForeignTotal. The totals
        // returned by OrderCalculations are left as computed.
        return result with
        {
            Lines = result.Lines.Select((row, index) => index > 15000
                ? row with
                {
                    Net = 0,
                    Tax = 0,
                    Total = 0,
                    ForeignTotal = 0
                }
                : row).ToArray()
        };
    }

    /// <summary>
    /// A plain save with no shared connection, transaction or linked save.
    /// </summary>
    internal Task<OrderSaveReceipt> Save(OrderSaveInput input, CancellationToken ct)
        => SaveCore(input, ct);
    /// <summary>
    /// Saves on a caller-owned connection and transaction when present.
    /// </summary>
    internal async Task<OrderSaveReceipt> SaveCore(
        OrderSaveInput input,
        CancellationToken ct,
        SqlConnection sharedConnection = null,
        SqlTransaction sharedTransaction = null,
        Func<SqlTransaction, int, Task> linkedSave = null)
    {
        // Demo mode never writes fiscal records.
        if (Demo)
        {
            throw new CardRuleException("Örnek ortamda mali kayıt yapılmaz.");
        }
        // The rule verifier is required, because rules.Verify is handed to the store.
        if (rules == null)
        {
            throw new CardRuleException("Sipariş kaynak doğrulayıcısı yapılandırılmamış.");
        }
        // The mobile approval check runs before authorization here and again inside the store
        // callback.
        await MobileContext(
            input.Kind,
            input.MobileApproval,
            ct);
        var permission = input.Id > 0 ? "Duzenle" : "Ekle";
        var current = await Authorize(
            input.Kind,
            ct,
            permission);
        // The active user must resolve to an identity; otherwise access is denied.
        var identity = await identities.FindAsync(
            forms.AktifKullanici.Id,
            ct
        ) ?? throw new ErpAccessDeniedException();
        var context = new OrderWriteContext (
            forms.SirketNo,
            forms.AktifSirket.Id,
            identity.Id,
            identity.UserName,
            identity.Admin,
            current.Access,
            current.Company,
            current.User );
        // A connection is created only when the caller supplied none. It is opened and, in the
        // finally block, disposed only in that case, so a shared connection stays under the
        // caller's control.
        var owned = sharedConnection == null
            ? forms.SirketBaglantisiOlustur()
            : null;
        try
        {
            var connection = sharedConnection ?? owned!;
            if (owned != null)
            {
                await connection.OpenAsync(ct);
            }
            // The store gets the verifier and null in the slot where SaveImported passes its
            // decimal amount function.
            var audit = new OrderSaveStore(
                connection,
                context,
                erpOptions.CommandTimeoutSeconds,
                rules.Verify,
                null);
            var receipt = await audit.Save(
                input,
                ct,
                async () =>
                {
                    await MobileContext(
                        input.Kind,
                        input.MobileApproval,
                        ct);
                    var actual = await Authorize(
                        input.Kind,
                        ct,
                        permission);
                    OperationAuthorityScope.Demand(
                        current,
                        actual);
                },
                sharedTransaction,
                linkedSave);
            return receipt;
        }
        finally
        {
            owned?.Dispose();
        }
    }

    /// <summary>
    /// Returns the number series options for one department of the company, after authorization and
    /// a department access check.
    /// </summary>
    internal async Task<object> Numbers(string kind, string department, CancellationToken ct, int id = 0)
    {
        OrderDocumentTypes.Get(kind);
        // Departments longer than 100 characters are rejected.
        if (department.Length > 100)
        {
            throw new ArgumentException("Bölüm geçersiz.");
        }
        if (Demo)
        {
            return Array.Empty<ErpNumberOption>();
        }
        var context = await Authorize(kind, ct, id > 0 ? "Duzenle" : "Ekle");
        // A restricted user may only ask for departments in their access list.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(department))
        {
            throw new ErpAccessDeniedException();
        }
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The department must exist for this company; zero or multiple rows are treated as access
        // denied.
        var departments = await Rows(
            connection,
            "SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department",
            ct,
            ("@company", forms.SirketNo),
            ("@department", department));
        if (departments.Count != 1)
        {
            throw new ErpAccessDeniedException();
        }
        // The scope combines company, active user, department, the fixed value 5 and the mode type
        // from the authorization context.
        var numbers = await ErpNumbering.Read(
            connection,
            null,
            new ErpNumberScope(
                forms.SirketNo,
                forms.AktifKullanici.Id,
                department,
                5,
                (int)context.Mode.Type),
            ct);
        return numbers;
    }

    /// <summary>
    /// Returns the exchange rate for a currency on a date. DemandLive runs first, so there is no
    /// demo answer, and authorization happens before the input is validated.
    /// </summary>
    internal async Task<object> CurrencyRate(string kind, int currency, DateTime date, int orderId, CancellationToken ct)
    {
        DemandLive();
        var access = orderId > 0
            ? await Authorize(kind, ct, "Duzenle")
            : await Authorize(kind, ct, "Ekle");
        if (currency <= 0 || date.Year < 1900 || date.Year >= 9999)
        {
            throw new ArgumentException("Döviz türü veya tarih geçersiz.");
        }
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // If the company defines a rate type for the kind, the buying rate is used when that
        // setting is 0; a setting of 1 selects the selling rate. Without the setting, purchases
        // use buying and sales do not.
        var buying = access.Company.GetValueOrDefault(
            kind == "sales" ? "SatisFaturalariKurTipi" : "AlisFaturalariKurTipi") is {} rateType
            ? Convert.ToInt32(rateType) == 0
            : kind != "sales";
        // date.Date drops the time part, so only the calendar day is looked up.
        var rate = await ErpCurrencyRateReader.Read(
            connection,
            null,
            forms.SirketNo,
            currency,
            date.Date,
            buying,
            1,
            erpOptions.CommandTimeoutSeconds,
            ct);
        // A zero or negative rate counts as missing, and the user is asked to enter the rate by
        // hand.
        if (rate.Value <= 0)
        {
            throw new CardRuleException("Bu tarih için döviz kuru bulunamadı; kur bilgisini açıkça girin.");
        }
        return new
        {
            currency,
            value = rate.Value,
            rate.Date
        };
    }

    /// <summary>
    /// Reads the default order currency for the kind, using the company's working date
    /// forms.CalismaTarihi, not an order date.
    /// </summary>
    private async Task<InvoiceCurrency> DefaultOrderCurrency(
        SqlConnection connection,
        OrderEditorContext access,
        string kind,
        CancellationToken ct)
        => await DocumentCurrencyDefaults.Read(
            connection,
            null,
            forms.SirketNo,
            access.Company,
            kind,
            forms.CalismaTarihi,
            erpOptions.CommandTimeoutSeconds,
            ct);

    /// <summary>
    /// Maps the currency catalog to options whose display name is the code, " · " and the name.
    /// </summary>
    private async Task<object[]> OrderCurrencies(SqlConnection connection, CancellationToken ct)
    {
        var rows = await ErpCurrencyCatalog.Options(
            connection,
            null,
            erpOptions.CommandTimeoutSeconds,
            ct,
            true);
        return rows
            .Select(row => new
            {
                id = row.Id,
                code = row.Code,
                name = row.Code + " · " + row.Name
            })
            .ToArray<object>();
    }

    /// <summary>
    /// Lists the movements of every order of one customer across the sales and purchase kinds the
    /// user may read. The result is capped at 10000 documents and 10000 rows and is read in one
    /// serializable transaction.
    /// </summary>
    internal async Task<object> CustomerMovements(int customer, CancellationToken ct)
    {
        if (customer <= 0)
        {
            throw new ArgumentException("Bir cari seçin.");
        }
        DemandLive();
        var contexts = new Dictionary<string, OrderEditorContext>();
        // A denied kind is skipped silently. Only when both kinds are denied does the call fail.
        foreach (var candidate in new[] { "sales", "purchases" })
        {
            try
            {
                contexts[candidate] = await Authorize(
                    candidate,
                    ct,
                    "Oku",
                    true);
            }
            catch (ErpAccessDeniedException)
            {
            }
        }
        if (contexts.Count == 0)
        {
            throw new ErpAccessDeniedException();
        }
        var writeContexts = new Dictionary<string, OrderWriteContext>();
        foreach (var pair in contexts)
        {
            var kindValue = pair.Key;
            var access = pair.Value;
            writeContexts[kindValue] = await WriteContext(access, ct);
        }
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // TOP(10001) lets the next check detect more than 10000 orders without reading them all.
        // Only Turu 1 and 2 are selected.
        var candidates = await Rows(
            connection,
            "SELECT TOP(10001) SiparisId,Turu FROM dbo.Siparisler WHERE SirketKodu=@company AND CariId=@customer AND Turu IN(1,2) ORDER BY Tarih,SiparisId",
            ct,
            ("@company", forms.SirketNo),
            ("@customer", customer));
        if (candidates.Count > 10000)
        {
            throw new CardRuleException("Sipariş hareketleri 10.000 belge sınırını aşıyor; kısmi liste verilmedi.");
        }
        var items = new List<Dictionary<string, object>>();
        // Serializable isolation keeps the order list, the movements and the warehouses consistent
        // with each other until the commit.
        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        try
        {
            OrderEditorContext permitted ;
            foreach (var row in candidates)
            {
                // Turu 2 maps to sales and anything else, in practice 1, to purchases.
                var candidateKind = N(row, "Turu") == 2
                    ? "sales"
                    : "purchases";
                // Orders of a kind the user may not read are skipped.
                if (!contexts.TryGetValue(candidateKind, out permitted))
                {
                    continue;
                }
                var context = writeContexts[candidateKind];
                List<Dictionary<string, object>> movements;
                // Access denied on a single order drops only that order from the list.
                try
                {
                    var store = new OrderSaveStore(
                        connection,
                        context,
                        erpOptions.CommandTimeoutSeconds,
                        () => { },
                        null);
                    movements = await store.CustomerMovements(
                        transaction,
                        candidateKind,
                        (int)N(row, "SiparisId"),
                        customer,
                        ct);
                }
                catch (ErpAccessDeniedException)
                {
                    continue;
                }
                // For non-admin identities with DigerYetkiFiyatTutarsalAlanlarKapali set, price
                // and amount fields are redacted in place before being added.
                if (!context.Admin && permitted.User
                    .GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)
                {
                    CustomerOrderMovementFields.Redact(movements);
                }
                items.AddRange(movements);
                // The row cap is checked after each order. Going over throws instead of returning
                // a partial list.
                if (items.Count > 10000)
                {
                    throw new CardRuleException("Sipariş hareketleri 10.000 satır sınırını aşıyor; kısmi liste verilmedi.");
                }
                permitted = null;
            }
            // After reading, each kind is authorized again and Demand requires the authority to be
            // unchanged before the transaction commits.
            foreach (var pair in contexts)
            {
                var kindValue = pair.Key;
                permitted = pair.Value;
                var access = await Authorize(
                    kindValue,
                    ct,
                    "Oku",
                    true);
                OperationAuthorityScope.Demand(
                    permitted,
                    access);
            }
            var warehouses = await SqlRowReader.Read(
                connection,
                transaction,
                "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",
                erpOptions.CommandTimeoutSeconds,
                ct,
                ("@company", forms.SirketNo));
            await transaction.CommitAsync(ct);
            // Movements are ordered by Tarih, then by ID. priceTotalsVisible is true only when the
            // active user is admin or no authorized kind has the price-hiding flag.
            return new
            {
                movements = items
                    .OrderBy(row => row.GetValueOrDefault("Tarih"))
                    .ThenBy(row => N(row, "ID")),
                warehouses,
                priceTotalsVisible = contexts.Values.All(v =>
                    forms.AktifKullanici.Admin ||
                    !(v.User.GetValueOrDefault(
                        "DigerYetkiFiyatTutarsalAlanlarKapali") is true))
            };
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Searches foreign trade references for an order. When an existing order and a reference id
    /// are both given, the reference must be the one already linked to that order.
    /// </summary>
    internal async Task<object> TradeLookup(
        string kind, string target, string search, int order, int id, CancellationToken ct)
    {
        if (id < 0 || search?.Length > 100)
        {
            throw new ArgumentException("Dış ticaret fiş araması geçersiz.");
        }
        // With order 7 and id 3 "Oku" is needed, with order 7 and id 0 "Duzenle", and with order 0
        // "Ekle". Authorization runs even in demo mode.
        var context = await Authorize(
            kind, ct, id > 0 && order > 0 ? "Oku" : order > 0 ? "Duzenle" : "Ekle");
        if (Demo)
        {
            return new { Rows = Array.Empty<object>() };
        }
        using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Repeatable read keeps the header check and the reference search on the same data.
        var transaction =
            (SqlTransaction)await connection.BeginTransactionAsync(
                System.Data.IsolationLevel.RepeatableRead, ct);
        try
        {
            if (order > 0)
            {
                var header = await new OrderSaveStore(
                        connection,
                        await WriteContext(context, ct),
                        erpOptions.CommandTimeoutSeconds,
                        () => { },
                        null)
                    .ReadHeader(transaction, kind, order, ct);
                // The target picks the header column to compare: exports use IhracatId and imports
                // use IthalatId. Any other target with a positive id throws.
                if (id > 0)
                {
                    var column = target switch
                    {
                        "exports" => "IhracatId",
                        "imports" => "IthalatId",
                        _ => throw new ArgumentException("Dış ticaret türü geçersiz.")
                    };
                    if (N(header, column) != id)
                    {
                        throw new ErpAccessDeniedException();
                    }
                }
            }
            // A null search is passed on as an empty string.
            var rows = await ForeignTradeReferenceReader.Read(
                connection,
                transaction,
                erpOptions.CommandTimeoutSeconds,
                forms.SirketNo,
                context.Access,
                target,
                search ?? "",
                id,
                ct);
            await transaction.CommitAsync(ct);
            return new { Rows = rows };
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Builds the write context for an import program after checking the program, sales
    /// authorization for that program, the identity and the identity's right to use the current
    /// company.
    /// </summary>
    internal async Task<OrderWriteContext> ImportContext(
        string program,
        CancellationToken ct,
        string permission = "Ekle")
    {
        if (Demo)
        {
            throw new CardRuleException("Örnek ortamda aktarım yapılamaz.");
        }
        // The two literal codes are accepted directly. Any other program must equal the value
        // OrderImportRules.Program gives for one of the listed import names.
        if (program is not "98-014-12"
            and not "98-014-06")
        {
            if (!new[] { "pano", "continuous", "xml3", "excel1", "excel2", "excel3", "excel4", "pool", "lantek", "rs", "rs5", "rsproduction" }
                .Select(OrderImportRules.Program)
                .Contains(program))
            {
                throw new ErpAccessDeniedException();
            }
        }
        var current = await Authorize("sales", ct, permission, false, program);
        var identity = await identities.FindAsync(forms.AktifKullanici.Id, ct)
            ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(identity, forms.SirketNo, ct))
        {
            throw new ErpAccessDeniedException();
        }
        return new OrderWriteContext(
            forms.SirketNo,
            forms.AktifSirket.Id,
            identity.Id,
            identity.UserName,
            identity.Admin,
            current.Access,
            current.Company,
            current.User);
    }

    /// <summary>
    /// Saves one imported order on the caller's connection and transaction, which are not disposed
    /// here. It rejects the save when the user or company rules have changed since the preview that
    /// produced expected.
    /// </summary>
    internal async Task<OrderSaveReceipt> SaveImported(
        string program,
        OrderSaveInput input,
        OrderWriteContext expected,
        SqlConnection connection,
        SqlTransaction transaction,
        Func<SqlTransaction, int, Task> linkedSave,
        CancellationToken ct,
        bool decimalCalculation = true)
    {
        var actual = await ImportContext(program, ct);
        // A mismatch right at the start asks the user to preview again.
        if (Snapshot(actual) != Snapshot(expected))
        {
            throw new CardRuleException("Aktarım sırasında kullanıcı/şirket kuralları değişti. Yeniden önizleyin.");
        }
        if (rules == null)
        {
            throw new CardRuleException("Sipariş kuralları yüklenemedi.");
        }
        // When decimalCalculation is true, amounts go through ImportDecimalAmounts. Its first flag
        // is set for program "98-014-12" and its second for "2-2-7-1"; otherwise null is passed.
        var audit = new OrderSaveStore(
            connection,
            actual,
            erpOptions.CommandTimeoutSeconds,
            rules.Verify,
            decimalCalculation
                ? draft => ImportDecimalAmounts(
                    draft,
                    program == "98-014-12",
                    program == "2-2-7-1")
                : null,
            true);
        var receipt = await audit.Save(
            input,
            ct,
            async () =>
            {
                // Inside the save the context is rebuilt again. A change at this point is reported
                // as access denied, not with the re-preview message.
                var latest = await ImportContext(program, ct);
                if (Snapshot(latest) != Snapshot(expected))
                {
                    throw new ErpAccessDeniedException();
                }
            },
            transaction,
            linkedSave);
        return receipt;
    }

    /// <summary>
    /// The two-flag overload with both flags false.
    /// </summary>
    internal static OrderAmounts ImportDecimalAmounts(OrderDraft draft) =>
        ImportDecimalAmounts(draft, false, false);
}
