/*
 * Saves new invoices and dispatches, and builds the inputs those saves depend on: stored line
 * prices, payment postings and order-conversion drafts. Save, DispatchSave and GeneratedSales
 * validate and authorize, compute amounts with InvoiceCalculations and hand them to Write.
 * InTransaction runs that work on the caller's connection and transaction or in its own
 * serializable one. Write checks scope, date lock, numbering, the duplicate number and stock, then
 * inserts the header, lines, customer postings and a business log entry. GeneratedSales re-reads
 * its saved invoice through DeleteGraph to return the version a later delete is checked against.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Saves a new invoice, in the caller's connection and transaction when given (an order
    /// conversion), else in its own serializable transaction. The invoice is hidden as the
    /// editor asked, or as defaultHidden says, or as its source's visibility resolves for a user
    /// who may (not) keep hidden documents. An outgoing invoice that takes a warehouse's stock
    /// below zero needs stockWarningsConfirmed.
    /// </summary>
    internal async Task<object> Save(InvoiceEditInput input, CancellationToken ct, bool stockWarningsConfirmed = false,
        SqlConnection? connection = null, SqlTransaction? transaction = null, bool? defaultHidden = null,
        InvoiceSourceVisibility? sourceVisibility = null)
    {
        // An Id of 0 marks a new invoice. Any other Id, or a type InvoiceType rejects for the
        // kind, is refused before any rights check or database work.
        if (input is null || input.Id != 0 || !InvoiceType(input.Kind, input.Type))
            throw new ArgumentException("Yalnız yeni standart fatura kaydedilebilir; fatura türünü kontrol edin.");
        DemandLive();
        var access = await Authorize(InvoiceProgram(input.Kind), "Ekle", ct);
        // Amounts are calculated from the input before Stored rewrites it. The stored lines carry
        // Stored's net unit prices, while the amounts written with them come from this
        // calculation.
        var amounts = InvoiceCalculations.Calculate(input);
        input = Stored(input);
        return await InTransaction(connection, transaction, ct, async (c, t) =>
        {
            // A missing company row becomes an empty dictionary, so the company flags read below
            // count as not set.
            var company = (await Rows(c, t, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket!.Id))).SingleOrDefault() ?? [];
            // Hidden documents are allowed to administrators and to users whose
            // GizliBelgeKullanimi option is true.
            var canHidden = access.User.Admin || access.Options.GetValueOrDefault("GizliBelgeKullanimi") is true;
            var triState = company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true;
            // defaultHidden overrides the editor's choice. A source visibility, when given, then
            // resolves the final value.
            bool? hidden = defaultHidden ?? input.Hidden;
            if (sourceVisibility != null) hidden = InvoiceVisibilityRules.Resolve(sourceVisibility, hidden, canHidden, triState);
            // Both true and null count as hidden. With no default, a null editor choice and no
            // source, a user without the right is refused.
            if (hidden is not false && !canHidden) throw new ErpAccessDeniedException();
            // The salesperson check runs only for types CustomerSalespersonAuthority.Invoice
            // accepts. Demand is told whether the company has the rule enabled.
            if (CustomerSalespersonAuthority.Invoice(input.Type))
                await CustomerSalespersonAuthority.Demand(c, t, menu.SirketNo, CustomerSalespersonAuthority.Enabled(company), input.CustomerId,
                    input.SalespersonId, settings.CommandTimeoutSeconds, ct);
            // Write receives line and general discounts merged into one discount per line and one
            // in the totals.
            return await Write(c, t, input, false, hidden, access, stockWarningsConfirmed, amounts.Lines.Select(l => (l.Gross, l.Discount + l.GeneralDiscount, l.Net, l.Tax, l.Total)).ToArray(),
                (amounts.Gross, amounts.Discount + amounts.GeneralDiscount, amounts.Net, amounts.Tax, amounts.Total), ct);
        });
    }

    /// <summary>
    /// Saves a new dispatch dated DispatchDate. With sourceSalespersonSynchronization a dispatch
    /// without salesperson takes the customer card's.
    /// </summary>
    internal async Task<object> DispatchSave(DispatchEditInput input, CancellationToken ct, bool sourceSalespersonSynchronization = true,
        SqlConnection? connection = null, SqlTransaction? transaction = null)
    {
        var document = input?.Document;
        // Here document being non-null implies input is non-null. The dispatch date's year must
        // lie between 1900 and 9998.
        if (document is null || document.Id != 0 || !DispatchType(document.Kind, document.Type) || input!.DispatchDate.Year is < 1900 or >= 9999)
            throw new ArgumentException("Yalnız yeni irsaliye kaydedilebilir; irsaliye türünü ve sevk tarihini kontrol edin.");
        DemandLive();
        // The rights program depends on the dispatch kind, not on the invoice programs.
        var access = await Authorize(DispatchDocumentTypes.Program(document.Kind), "Ekle", ct);
        // Dispatch amounts follow the invoice rules of the same side, without a general discount.
        var amounts = InvoiceCalculations.Calculate(document with { Type = document.Kind == "sales" ? 8 : 1 }, true);
        return await InTransaction(connection, transaction, ct, async (c, t) =>
        {
            // The salesperson is filled only when synchronization is on, none was chosen and a
            // customer is set. A customer card missing from the company is refused as access
            // denied.
            if (sourceSalespersonSynchronization && document.SalespersonId == 0 && document.CustomerId > 0)
            {
                var card = (await Rows(c, t, "SELECT PlasiyerId FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct,
                    ("@id", document.CustomerId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                document = document with { SalespersonId = (int)N(card, "PlasiyerId") };
            }
            // As in Save, a missing company row reads as an empty dictionary.
            var company = (await Rows(c, t, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket!.Id))).SingleOrDefault() ?? [];
            if (CustomerSalespersonAuthority.Dispatch(document.Type))
                await CustomerSalespersonAuthority.Demand(c, t, menu.SirketNo, CustomerSalespersonAuthority.Enabled(company), document.CustomerId,
                    document.SalespersonId, settings.CommandTimeoutSeconds, ct);
            // The stored date is the dispatch date without its time. stockWarningsConfirmed is
            // passed as false, so an outgoing dispatch that takes stock below zero is always
            // refused with its warnings.
            return await Write(c, t, document with { Date = input.DispatchDate.Date }, true, document.Hidden, access, false,
                amounts.Lines.Select(l => (l.Gross, l.Discount, l.Net, l.Tax, l.Total)).ToArray(),
                (amounts.Gross, amounts.Discount, amounts.Net, amounts.Tax, amounts.Total), ct);
        });
    }

    /// <summary>
    /// An invoice's lines as they are stored: mixed packages checked (DocumentMixedPackages.Groups)
    /// and VAT-included prices turned into net unit prices (InvoicePriceInput.WithoutVat).
    /// </summary>
    internal static InvoiceEditInput Stored(InvoiceEditInput input)
    {
        // Groups runs on new row copies for its checks, and what it returns is not used. Only
        // WithoutVat's result goes on.
        DocumentMixedPackages.Groups([.. input.Lines.Select(l => new MixedPackageRow(l.Id, l.MaterialId, l.Quantity, l.UnitSequence, l.Price, l.MixedPackage, l.Discounts))]);
        return InvoicePriceInput.WithoutVat(input);
    }

    /// <summary>
    /// The invoice's due date and customer postings: without payment codes on its lines, the total at
    /// DueDate; else one posting per code (InvoicePaymentPlanning.Split, rounded, the last taking
    /// the rest of the total) and their weighted average due date (InvoicePaymentPlanning.Average).
    /// </summary>
    internal static (DateTime Due, InvoicePaymentPlanEntry[] Postings) Payments(InvoiceEditInput input, decimal[] lineTotals, decimal total, IReadOnlyDictionary<int, InvoicePaymentTerm> terms)
    {
        // Each line's payment code (null as 0) is paired with the total at the same index, so
        // lineTotals must hold one total per line, in line order.
        var plan = input.Lines.Select((l, i) => new InvoicePaymentPlanLine(l.PaymentId ?? 0, lineTotals[i])).ToArray();
        // With no codes, one posting carries the whole total at the editor's due date, which is
        // also the invoice's due date.
        if (plan.All(p => p.PaymentId == 0)) return (input.DueDate, [new(0, input.DueDate, total, total)]);
        // One unknown code refuses the whole save.
        if (plan.Any(p => p.PaymentId != 0 && !terms.ContainsKey(p.PaymentId))) throw new ArgumentException("Kalemin ödeme kodu bulunamadı.");
        var postings = InvoicePaymentPlanning.Split(input.Date, plan, terms).Select(e => e with { Total = decimal.Round(e.Total, 2, MidpointRounding.AwayFromZero) }).ToArray();
        // The last posting takes whatever rounding left. If Split gave three shares of 33.333…
        // from 100, the postings become 33.33, 33.33 and 100 − 66.66 = 33.34.
        postings[^1] = postings[^1] with { Total = total - postings[..^1].Sum(e => e.Total) };
        // The invoice's due date is averaged from the plan, not from the rounded postings.
        return (InvoicePaymentPlanning.Average(input.Date, plan, terms), postings);
    }

    async Task<object> InTransaction(SqlConnection? connection, SqlTransaction? transaction, CancellationToken ct,
        Func<SqlConnection, SqlTransaction, Task<object>> action)
    {
        // The caller's pair is used only when both are given, and then the caller commits. With
        // only one of them, a new connection and transaction are opened.
        if (connection != null && transaction != null) return await action(connection, transaction);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the HOLDLOCK and UPDLOCK reads in Write locked until
        // commit.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var result = await action(c, t);
        // The commit runs only after the action returns. An exception skips it, and disposing the
        // uncommitted transaction rolls it back.
        await t.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Writes the header (dbo.Belgeler or, for a dispatch, dbo.MalzemeFisleri) and its lines. The
    /// customer, the warehouse and every material must belong to the company and the user's scope;
    /// a numbered template is consumed (the number must still be the one previewed) and a number
    /// may not repeat within the type. Purchases enter stock (GirisCikisKodu 1), sales leave it (2).
    /// </summary>
    async Task<object> Write(SqlConnection c, SqlTransaction t, InvoiceEditInput input, bool dispatch, bool? hidden, InvoiceAccess access,
        bool stockWarningsConfirmed, (decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Total)[] lines,
        (decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Total) totals, CancellationToken ct)
    {
        var timeout = settings.CommandTimeoutSeconds;
        var rights = access.Access;
        // A restricted user may save only in a department listed in their rights.
        if (!rights.Unrestricted && !rights.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        var customer = (await Rows(c, t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct,
            ("@id", input.CustomerId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The customer is refused when Aktif is false. For a restricted user it is also refused
        // when the card's department or authorization code is set and missing from the rights, or
        // when its type is among the hidden types. Empty codes pass.
        if (customer.GetValueOrDefault("Aktif") is false || (!rights.Unrestricted && ((S(customer, "BolumKodu") != "" && !rights.Departments.Contains(S(customer, "BolumKodu"))) ||
            (S(customer, "YetkiKodu") != "" && !rights.Codes.Contains(S(customer, "YetkiKodu"))) || rights.HiddenTypes.Contains((short)N(customer, "Turu")))))
            throw new ErpAccessDeniedException();
        // The warehouse must belong to the company. Its AmbarKodu, not its Id, goes on the lines
        // and into the stock check.
        var warehouse = (await Rows(c, t, "SELECT ID,AmbarKodu FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct,
            ("@id", input.WarehouseId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Each distinct material is read and scope-checked once, however many lines use it.
        foreach (var material in input.Lines.Select(l => l.MaterialId).Distinct())
        {
            var card = (await Rows(c, t, "SELECT BolumKodu,YetkiKodu FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct,
                ("@id", material), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!MaterialCardRules.InScope(rights.Unrestricted, rights.Codes, rights.Departments, S(card, "YetkiKodu"), S(card, "BolumKodu")))
                throw new ErpAccessDeniedException();
        }
        // The date lock is checked for module 4 for dispatches and module 3 for invoices.
        await ErpDocumentDateLock.Demand(c, t, menu.SirketNo!, dispatch ? 4 : 3, input.Date, dispatch ? "İrsaliye" : "Fatura", timeout, ct);
        // Unless numbering is manual, the numbering context is serialized to JSON to read its
        // module and operation. The template is then consumed, which checks that the number is
        // still the one previewed.
        if (input.NumberingMode != "manual")
        {
            var context = JsonSerializer.SerializeToElement(dispatch
                ? await DispatchNumbering(input.Kind, input.Type, input.CustomerId, input.Department, ct)
                : await NumberContext(input.Kind, input.Type, input.CustomerId, input.Department, ct));
            await ErpNumbering.Consume(c, t, new ErpNumberScope(menu.SirketNo!, access.User.Id, input.Department,
                context.GetProperty("module").GetInt32(), context.GetProperty("operation").GetInt32()), input.NumberingMode, input.NumberTemplateId, input.Number, ct);
        }
        // The number is checked after consumption, so manual numbering must supply one itself.
        if (string.IsNullOrWhiteSpace(input.Number)) throw new ArgumentException("Belge numarası gerekli.");
        var table = dispatch ? "MalzemeFisleri" : "Belgeler";
        var key = dispatch ? "Id" : "BelgeId";
        // UPDLOCK with HOLDLOCK keeps two concurrent saves of the same number and type from both
        // passing this check.
        if ((await Rows(c, t, $"SELECT TOP(1) {key} FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND [No]=@number", ct,
            ("@company", menu.SirketNo), ("@type", input.Type), ("@number", input.Number))).Count > 0)
            throw new CardRuleException("Aynı numaralı belge zaten var.", 409);
        // Sales dispatches (but not the sales return 13) and the purchase return 12 take stock out;
        // invoices as the imported invoice rules say (6–9 outgoing).
        var outgoing = dispatch ? (input.Kind == "sales" ? input.Type is not 13 : input.Type is 12) : ErpSimpleInvoiceRules.Outgoing(input.Type);
        // Stock is checked only for outgoing documents and only when no confirmation was given.
        // Incoming documents never warn.
        if (outgoing && !stockWarningsConfirmed)
        {
            var warnings = new List<string>();
            // Lines are grouped by material alone, since every line uses the header's warehouse.
            foreach (var group in input.Lines.GroupBy(l => l.MaterialId))
            {
                // Current stock is the incoming minus the outgoing main quantities of that
                // material in that warehouse, over all of the company's document lines.
                var stock = (await Rows(c, t, "SELECT ISNULL(SUM(CASE GirisCikisKodu WHEN 1 THEN AnaMiktari WHEN 2 THEN -AnaMiktari ELSE 0 END),0) Stock FROM dbo.BelgeDetaylari WITH(HOLDLOCK) " +
                    "WHERE SirketKodu=@company AND MalzemeId=@material AND AmbarKodu=@warehouse", ct,
                    ("@company", menu.SirketNo), ("@material", group.Key), ("@warehouse", warehouse["AmbarKodu"]))).Single();
                // A line's main quantity is Quantity × UnitFactor, with a factor of 1 when none is
                // given. With stock 10, a line of 3 at factor 2 and a line of 5 give 10 − 11 = −1,
                // so the material id is listed as a warning.
                if (N(stock, "Stock") - group.Sum(l => l.Quantity * (l.UnitFactor ?? 1m)) < 0m) warnings.Add(group.Key.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Every material below zero is reported in one refusal, not only the first.
            if (warnings.Count > 0) throw new CardRuleException("Stok eksiye düşüyor. Uyarıyı onaylayarak yeniden kaydedin.", 409, warnings);
        }
        // Without a currency, type 1 at rate 1 is used, so foreign totals equal local ones.
        var currency = input.Currency ?? new InvoiceCurrency(1, 1m);
        var now = DateTime.Now;
        // Payment terms are loaded only for invoices. A null Gun stays null in the term.
        var terms = dispatch ? [] : (await Rows(c, t, "SELECT ID,Gun,SabitGun FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE SirketKodu=@company", ct, ("@company", menu.SirketNo)))
            .ToDictionary(r => (int)N(r, "ID"), r => new InvoicePaymentTerm((int)N(r, "ID"), r.GetValueOrDefault("Gun") is null ? null : (int)N(r, "Gun"), r.GetValueOrDefault("SabitGun") as DateTime?));
        // A dispatch keeps the editor's due date and makes no customer postings, so the posting
        // loop below writes nothing for it.
        var (due, postings) = dispatch ? (input.DueDate, []) : Payments(input, [.. lines.Select(l => l.Total)], totals.Total, terms);
        var header = new Dictionary<string, object?>
        {
            ["SirketKodu"] = menu.SirketNo, ["Turu"] = input.Type, ["No"] = input.Number, ["Tarih"] = input.Date, ["Vade"] = due,
            ["CariId"] = input.CustomerId, ["CariSubeId"] = input.ShippingBranchId ?? 0, ["BolumKodu"] = input.Department, ["AmbarId"] = input.WarehouseId,
            ["PlasiyerId"] = input.SalespersonId, ["Aciklama"] = input.Description, ["GizliAciklama"] = input.PrivateDescription,
            ["BelgeNo"] = input.DocumentNumber, ["Ozelkod"] = input.SpecialCode, ["YetkiKodu"] = input.AuthorizationCode, ["GizliBelge"] = hidden,
            ["DovizTuru"] = currency.Type, ["DovizKuru"] = currency.Rate, ["Brut"] = totals.Gross, ["Isk"] = totals.Discount, ["Net"] = totals.Net,
            ["Kdv"] = totals.Tax, ["GenelToplam"] = totals.Total, ["DovizGenelToplam"] = totals.Total / currency.Rate, ["Durumu"] = 0,
            ["EklemeZamani"] = now, ["EkleyenKullaniciId"] = access.User.Id, ["EkleyenKullaniciAdiSoyadi"] = access.User.UserName + " · Web App"
        };
        // The general discount rate is stored only on invoices.
        if (!dispatch) header["GenelIsk1"] = input.GeneralDiscount;
        // Carrier, driver and plate fields are written only when transport data is given.
        if (input.Transport is { } transport)
        {
            header["TasiyiciFirmaId"] = transport.CarrierId; header["TasiciPersonelId"] = transport.DriverId;
            header["TasiyiciPlaka"] = transport.Plate; header["YabanciPlaka"] = transport.ForeignPlate;
        }
        // The new header key is returned here, and every line row refers to it.
        var id = await SqlRecordWriter.WriteSourceReceipt(c, t, table, key, 0, header, timeout, ct);
        for (var i = 0; i < input.Lines.Length; i++)
        {
            var line = input.Lines[i];
            var factor = line.UnitFactor ?? 1m;
            // Lines always go to BelgeDetaylari and point to the header through IrsaliyeId for a
            // dispatch or BelgeId for an invoice. GirisCikisKodu is 2 when outgoing, else 1.
            // SiparisId is 0 for lines without an order source.
            var row = new Dictionary<string, object?>
            {
                [dispatch ? "IrsaliyeId" : "BelgeId"] = id, ["SirketKodu"] = menu.SirketNo, ["Turu"] = input.Type, ["Tarih"] = input.Date,
                ["CariId"] = input.CustomerId, ["MalzemeId"] = line.MaterialId, ["AmbarKodu"] = warehouse["AmbarKodu"], ["Brm"] = line.Unit,
                ["BrmSira"] = line.UnitSequence, ["BrmCarpani"] = factor, ["Miktar"] = line.Quantity, ["AnaMiktari"] = line.Quantity * factor,
                ["BrmFiyati"] = line.Price, ["KdvOran"] = line.Vat, ["Brut"] = lines[i].Gross, ["IskTutari"] = lines[i].Discount, ["Net"] = lines[i].Net,
                ["Kdv"] = lines[i].Tax, ["GenelTutar"] = lines[i].Total, ["Aciklama"] = line.Description, ["GirisCikisKodu"] = outgoing ? 2 : 1,
                ["SiparisId"] = line.OrderSource?.OrderLineId ?? 0, ["OdemeId"] = line.PaymentId ?? 0
            };
            // Discounts must hold at least six rates, one for each of Isk1 to Isk6.
            for (var d = 0; d < 6; d++) row["Isk" + (d + 1)] = line.Discounts[d];
            if (line.Extra is { } extra)
            {
                row["ProjeId"] = extra.ProjectId; row["TevkifatKodu"] = extra.WithholdingCode; row["TevfikatPay"] = extra.WithholdingPay;
                row["TevfikatPayda"] = extra.WithholdingDenominator; row["DetayAciklama"] = extra.DetailDescription; row["MasrafMerkeziId"] = extra.CostCenterId;
                // Only measurement keys listed in InvoiceLineMeasurements.Fields are written, and
                // other keys are dropped.
                foreach (var measure in extra.Measurements ?? new Dictionary<string, decimal?>())
                    if (InvoiceLineMeasurements.Fields.Contains(measure.Key)) row[measure.Key] = measure.Value;
            }
            await SqlRecordWriter.WriteSourceReceipt(c, t, "BelgeDetaylari", "ID", 0, row, timeout, ct);
        }
        // An invoice debits (sales) or credits (purchases) its customer by its total, per payment code
        // (HareketModul 3, Turu = invoice type + 20); a dispatch moves stock only.
        if (input.CustomerId > 0)
            foreach (var posting in postings)
                await SqlRecordWriter.Write(c, t, "CariHareketleri", "ID", 0, new()
                {
                    ["SirketKodu"] = menu.SirketNo, ["CariId"] = input.CustomerId, ["HareketModul"] = 3, ["HareketBelgeId"] = id,
                    ["Turu"] = ErpSimpleInvoiceRules.MovementType(input.Type), ["Tarih"] = input.Date, ["Vade"] = posting.Due, ["No"] = input.Number,
                    ["BelgeNo"] = input.DocumentNumber, ["Aciklama"] = input.Description, ["BolumKodu"] = input.Department, ["PlasiyerId"] = input.SalespersonId,
                    ["AmbarId"] = input.WarehouseId, ["Tutar"] = posting.Total, ["Borc"] = outgoing ? posting.Total : 0m, ["Alacak"] = outgoing ? 0m : posting.Total,
                    ["AcikTutar"] = posting.Total, ["DovizTuru"] = currency.Type, ["DovizKuru"] = currency.Rate, ["DovizTutar"] = posting.Total / currency.Rate,
                    ["GirisCikisKodu"] = outgoing ? -1 : 1, ["GizliBelge"] = hidden, ["KayitTarihi"] = now
                }, timeout, ct);
        // The business log entry uses module 4 for a dispatch and module 3 for an invoice, and is
        // labelled with the document type and number.
        await ErpBusinessLog.Write(c, t, timeout, menu.SirketNo!, access.User.Id, access.User.UserName, dispatch ? 4 : 3, 1, id,
            (dispatch ? DispatchDocumentTypes.Label(input.Type) : "Fatura") + " · " + input.Number, true, ct);
        return new DocumentSaved(id, input.Number, input.Type);
    }

    /// <summary>
    /// A sales invoice the program generates for customer (a service contract period, a
    /// consignment difference) in the caller's transaction, under the caller's program: in the
    /// customer's department and the company's first warehouse, numbered by the user's dynamic
    /// template or else the standard one. A total that takes the customer past the card's risk
    /// limit, or stock below zero, needs its confirmation.
    /// </summary>
    internal async Task<InvoiceSaveReceipt> GeneratedSales(SqlConnection c, SqlTransaction t, int customer, int type, DateTime date, DateTime due,
        InvoiceLineInput[] lines, string description, string specialCode, bool hidden, GeneratedSalesConfirmations? confirmations, CancellationToken ct,
        string program)
    {
        // Only a positive customer id and a type InvoiceDocumentTypes accepts as sales get this
        // far.
        if (customer <= 0 || !InvoiceDocumentTypes.Sales(type)) throw new ArgumentException("Oluşturulacak satış faturasının carisi veya türü geçersiz.");
        DemandLive();
        // A null confirmations value means that neither the risk limit nor the stock warning is
        // confirmed.
        confirmations ??= new();
        var access = await Authorize(program, "Ekle", ct);
        var card = (await Rows(c, t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct,
            ("@id", customer), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The warehouse is the company's first by AmbarKodu. With none defined, the save is
        // refused.
        var warehouse = (await Rows(c, t, "SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct,
            ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new CardRuleException("Şirkette malzeme ambarı tanımlı değil.", 409);
        // The department is the customer card's, else the menu's, else empty.
        var department = S(card, "BolumKodu") is { Length: > 0 } code ? code : menu.BolumNo ?? "";
        var numbers = System.Text.Json.JsonSerializer.SerializeToElement(await NumberContext("sales", type, customer, department, ct))
            .GetProperty("options").EnumerateArray().Select(o => o.Deserialize<ErpNumberOption>()!).ToArray();
        // The user's own dynamic template is preferred over the standard one.
        var number = numbers.FirstOrDefault(n => n.Mode == "dynamic" && n.UserId == access.User.Id) ?? numbers.FirstOrDefault(n => n.Mode == "standard")
            ?? throw new CardRuleException("Fatura numarası için ERP şablonu bulunamadı.", 409);
        // The number is the template's preview, and Write's consumption checks that it is still
        // current. The scope string has the same user:company:companyId form as
        // OrderConversionDraft's.
        var input = new InvoiceEditInput("sales", 0, "", type, number.Preview, date.Date, customer, department, (int)N(warehouse, "ID"), (int)N(card, "PlasiyerId"),
            due.Date, description, "", "", specialCode, "", 0m, false, lines, $"{access.User.Id}:{menu.SirketNo}:{menu.AktifSirket!.Id}", number.Mode, number.Id, hidden);
        var amounts = InvoiceCalculations.Calculate(input);
        var risk = await CustomerFinancialReader.CardRisk(c, menu.SirketNo, customer, null, settings.CommandTimeoutSeconds, ct);
        // A limit of 0 turns the check off. With a limit of 1000, a balance of 900 and a total of
        // 150, 1050 > 1000 is refused unless confirmed.
        if (!confirmations.RiskLimit && risk.Limit > 0m && risk.Balance + amounts.Total > risk.Limit)
            throw new CardRuleException("Fatura carinin risk limitini aşıyor. Uyarıyı onaylayarak yeniden deneyin.", 409);
        // This applies the same right Save grants through canHidden, but without null meaning
        // hidden.
        if (hidden && !access.User.Admin && access.Options.GetValueOrDefault("GizliBelgeKullanimi") is not true) throw new ErpAccessDeniedException();
        var saved = (DocumentSaved)await Write(c, t, input, false, hidden, access, confirmations.StockWarning,
            amounts.Lines.Select(l => (l.Gross, l.Discount + l.GeneralDiscount, l.Net, l.Tax, l.Total)).ToArray(),
            (amounts.Gross, amounts.Discount + amounts.GeneralDiscount, amounts.Net, amounts.Tax, amounts.Total), ct);
        // The invoice is re-read in the same transaction so the returned version matches what
        // DeletePreview and DeleteInvoice compute.
        var (header, rows, version) = await DeleteGraph(c, t, "sales", saved.Id, access, ct);
        return new InvoiceSaveReceipt(saved.Id, S(header, "No"), version);
    }

    /// <summary>
    /// The invoice or dispatch draft an order converts into: the order's customer, department,
    /// warehouse, salesperson, branch and currency, and each line still open (WebAvailableQuantity
    /// above zero) at its open quantity, with the template numbers the document may take. The
    /// draft carries the order reference its save is checked against.
    /// </summary>
    internal async Task<object> OrderConversionDraft(SqlConnection c, SqlTransaction t, string? kind, string target, OrderGraph graph,
        string version, CancellationToken ct, int loadingOrderId = 0, bool triState = false, bool skipInactive = false)
    {
        var type = OrderConversionRules.Type(kind, target);
        var dispatch = OrderConversionRules.Dispatch(target);
        var source = graph.Header;
        var customer = (int)N(source, "CariId");
        // Numbering options come from the dispatch or the invoice numbering, depending on the
        // target.
        var numbers = dispatch
            ? await DispatchNumbering(kind!, type, customer, S(source, "BolumKodu"), ct)
            : await NumberContext(kind!, type, customer, S(source, "BolumKodu"), ct);
        // Both the date and the due date start at the menu's working date.
        var date = menu.CalismaTarihi;
        // A currency type or rate of 0 or less falls back to 1. A source without GizliBelge gives
        // null when triState is set, else false.
        var header = new Dictionary<string, object?>
        {
            ["Turu"] = type, ["No"] = "", ["Tarih"] = date, ["Vade"] = date, ["CariId"] = customer, ["BolumKodu"] = S(source, "BolumKodu"),
            ["AmbarId"] = (int)N(source, "AmbarId"), ["PlasiyerId"] = (int)N(source, "PlasiyerId"), ["CariSubeId"] = (int)N(source, "CariSubeId"),
            ["Aciklama"] = "Sipariş : " + S(source, "No"), ["GizliAciklama"] = S(source, "GizliAciklama"), ["BelgeNo"] = S(source, "BelgeNo"),
            ["Ozelkod"] = S(source, "Ozelkod"), ["YetkiKodu"] = S(source, "YetkiKodu"), ["GenelIsk1"] = 0m,
            ["DovizTuru"] = (int)N(source, "DovizTuru") is > 0 and var currency ? currency : 1, ["DovizKuru"] = N(source, "DovizKuru") is > 0m and var rate ? rate : 1m,
            ["GizliBelge"] = source.GetValueOrDefault("GizliBelge") as bool? ?? (triState ? null : false)
        };
        // Only lines with an open quantity above zero are drafted, at that open quantity. A line's
        // currency falls back to the header's.
        var lines = graph.Lines.Where(l => N(l, "WebAvailableQuantity") > 0m).Select(l =>
        {
            var line = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["SiparisDetayId"] = (int)N(l, "ID"), ["MalzemeId"] = (int)N(l, "MalzemeId"), ["Kodu"] = S(l, "Kodu"), ["Brm"] = S(l, "Brm"),
                ["BrmSira"] = (int)N(l, "BrmSira"), ["BrmCarpani"] = N(l, "BrmCarpani") is > 0m and var f ? f : 1m, ["Miktar"] = N(l, "WebAvailableQuantity"),
                ["BrmFiyati"] = N(l, "BrmFiyati"), ["KdvOran"] = N(l, "KdvOran"), ["Aciklama"] = S(l, "Aciklama"), ["DetayAciklama"] = S(l, "DetayAciklama"),
                ["ProjeId"] = (int)N(l, "ProjeId"), ["MasrafMerkeziId"] = (int)N(l, "MasrafMerkeziId"), ["OdemeId"] = (int)N(l, "OdemeId"),
                ["TevkifatKodu"] = S(l, "TevkifatKodu"), ["TevfikatPay"] = N(l, "TevfikatPay"), ["TevfikatPayda"] = N(l, "TevfikatPayda"),
                ["DovizTuru"] = N(l, "DovizTuru") is > 0m and var lc ? lc : header["DovizTuru"], ["DovizKuru"] = N(l, "DovizKuru") is > 0m and var lr ? lr : header["DovizKuru"]
            };
            for (var i = 1; i <= 6; i++) line["Isk" + i] = N(l, "Isk" + i);
            return line;
        }).ToArray();
        // The hidden flag in the order reference is true only for a loading order whose source is
        // hidden. Inactive lines are reported as skipped only when skipInactive asks for it.
        return new
        {
            header, lines, scope = $"{menu.AktifKullanici!.Id}:{menu.SirketNo}:{menu.AktifSirket!.Id}",
            numbers, orderConversion = new OrderConversionReference((int)N(source, "SiparisId"), version, target, loadingOrderId,
                loadingOrderId > 0 && source.GetValueOrDefault("GizliBelge") is true, skipInactive),
            skipped = skipInactive ? OrderSaveStore.SkippedInactive(graph) : []
        };
    }
}

/// <summary>A saved invoice or dispatch: its key, number and type (serialized as "id", "number", "type").</summary>
internal sealed record DocumentSaved(int Id, string Number, int Type);
