/*
 * Holds the order-editor operations that run alongside saving: list commands, maintenance,
 * material and package lookup, pre-shipment control, print-state tracking, quote-to-order drafts,
 * and the permission lookups for risk approval and mobile use. Most methods run in the same order:
 * authorize for the document kind, open a company connection from forms, derive a WriteContext,
 * then pass the work to OrderSaveStore or another store along with a verification delegate. Write
 * paths also pass a recheck delegate that authorizes again and hands both the original and the
 * fresh authority to OperationAuthorityScope.Demand. PrintState and SetPrintState share
 * PrintRecord and PrintVersion, so they compute the version the same way.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// Runs DemandLive, then verifies order-list-commands.json in the Configuration folder beside
    /// the application binaries. The same method is passed to OrderSaveStore as a delegate in
    /// ListCommand and PreShipmentControl, and PreShipmentControl also calls it again after the
    /// order control.
    /// </summary>
    private void VerifyListCommands()
    {
        DemandLive();
        new MaterialRelatedSourceRules(Path.Combine(AppContext.BaseDirectory, "Configuration")).Verify(
            "order-list-commands.json", 41, "ERP sipariş rehberi komut kaynakları değişti. Eşleme ve testler uyarlanmadan işlem uygulanamaz.", false);
    }

    /// <summary>
    /// Previews or applies one list command on one order. A null input means preview only;
    /// otherwise the store applies the command and receives a recheck delegate.
    /// </summary>
    internal async Task<object> ListCommand(string kind, int id, string action, OrderListCommandInput? input, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Sipariş seçin.");
        VerifyListCommands();
        // Runs before any authorization or database work; its return value is not used.
        OrderListCommandRules.Title(action);
        // Admin actions are authorized with only the read right and then require the active user
        // to be an admin; every other action needs the edit right.
        string permission = OrderListCommandRules.Admin(action) ? "Oku" : "Duzenle";
        var access = await Authorize(kind, ct, permission);
        if (OrderListCommandRules.Admin(action) && !forms.AktifKullanici.Admin) throw new ErpAccessDeniedException();
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var context = await WriteContext(access, ct);
        var source = new OrderSaveStore(connection, context, erpOptions.CommandTimeoutSeconds,
            new Action(VerifyListCommands));
        if (input == null) return await source.ListCommandPreview(kind, id, action, ct);
        return await source.ApplyListCommand(kind, id, action, input, ct, async () =>
        {
            // Inside the apply path, this authorizes again with the same permission and demands
            // the fresh authority against the original. It also re-checks admin status from the
            // fresh write context, so a user who lost admin rights after the first check is
            // refused.
            var latest = await Authorize(kind, ct, permission);
            var latestWrite = await WriteContext(latest, ct);
            OperationAuthorityScope.Demand(access, latest);
            if (OrderListCommandRules.Admin(action) && !latestWrite.Admin) throw new ErpAccessDeniedException();
        });
    }

    /// <summary>
    /// Requires read rights on both sales and purchases. A write context is built for each, and the
    /// purchase context goes to the store as the last argument.
    /// </summary>
    internal async Task<object> Maintenance(OrderMaintenanceInput input, CancellationToken ct)
    {
        DemandLive();
        OrderMaintenanceSource.Verify();
        var access = await Authorize("sales", ct, "Oku");
        var purchases = await Authorize("purchases", ct, "Oku");
        var context = await WriteContext(access, ct);
        var purchaseContext = await WriteContext(purchases, ct);
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new OrderSaveStore(connection, context, erpOptions.CommandTimeoutSeconds,
            new Action(() =>
            {
                rules.Verify();
                OrderMaintenanceSource.Verify();
            })).Maintenance(input, ct, async () =>
        {
            // The recheck compares sales by write-context scope but purchases by the authorization
            // result itself.
            var latest = await Authorize("sales", ct, "Oku");
            var latestPurchases = await Authorize("purchases", ct, "Oku");
            var latestWrite = await WriteContext(latest, ct);
            OperationAuthorityScope.Demand(context.Scope, latestWrite.Scope);
            OperationAuthorityScope.Demand(purchases, latestPurchases);
        }, purchaseContext);
    }

    internal async Task<object> MaterialSelection(string kind, string target, string? search, int order, CancellationToken ct)
    {
        // search may be null, because the length test is then false, but it may not exceed 100
        // characters. order 0 means a new order and a positive value an existing one.
        if (target is not ("barcode" or "packages") || search?.Length > 100 || order < 0)
            throw new ArgumentException("Sipariş malzeme seçim kaynağı geçersiz.");
        // Package lookup is offered only for sales orders.
        if (target == "packages" && kind != "sales")
            throw new ErpAccessDeniedException();
        // Picking for an existing order needs the edit right; picking for a new one needs the add
        // right.
        var access = await Authorize(kind, ct, order > 0 ? "Duzenle" : "Ekle");
        // Demo mode returns an empty list after authorization, without opening a connection.
        if (Demo) return ApiResponses.Ok(Array.Empty<object>());
        await using var c = forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        if (order > 0)
        {
            // For an existing order, the header is read in a short transaction for its checks
            // only. The result is discarded, and the transaction commits before the package or
            // barcode query.
            await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(ct);
            await new OrderSaveStore(c, await WriteContext(access, ct), erpOptions.CommandTimeoutSeconds, () => { })
                .ReadHeader(t, kind, order, ct);
            await t.CommitAsync(ct);
        }
        if (target == "packages")
        {
            var packages = await ErpPackageSelectionReader.Read(c, forms.SirketNo, access.Access,
                search ?? "", erpOptions.CommandTimeoutSeconds, ct);
            // A quantity of 0 or less becomes 1, and so does a unit sequence of 0 or less, so a
            // row with Miktar 0 and BirimSira 0 is offered as 1 of unit 1. The version covers
            // every column except the five display fields, with keys compared case-insensitively.
            return ApiResponses.Ok(packages.Select(r => new
            {
                id = (int)N(r, "Id"), code = S(r, "code"), name = S(r, "name"),
                packageCode = r["packageCode"], packageDate = r["packageDate"], packageDescription = r["packageDescription"],
                materialId = (int)N(r, "MalzemeId"), quantity = N(r, "Miktar") > 0 ? N(r, "Miktar") : 1,
                unit = N(r, "BirimSira") > 0 ? (int)N(r, "BirimSira") : 1, unitCode = S(r, "Birim"),
                unitMultiplier = N(r, "BirimCarpan"), description = S(r, "SatirAciklamasi"),
                measurements = InvoiceLineMeasurements.Fields.ToDictionary(f => f, f => r.GetValueOrDefault(f)),
                version = CardRecordValues.Version(r.Where(p => p.Key is not ("code" or "name" or "packageCode" or "packageDate" or "packageDescription"))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)),
            }));
        }
        // A barcode lookup, unlike a package lookup, cannot run on an empty search.
        if (string.IsNullOrWhiteSpace(search)) throw new ArgumentException("Barkod veya malzeme kodu girin.");
        // RepeatableRead keeps the rows read by the candidate lookup and by the fallback stable
        // until commit.
        await using SqlTransaction tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var matches = await SqlMaterialBarcodeStore.Candidates(c, tx, forms.SirketNo, access.Access, search,
            erpOptions.CommandTimeoutSeconds, ct);
        // With no barcode candidate, the trimmed search is tried as an exact material code,
        // excluding materials whose Turu is 5. SingleOrDefault throws if the code matches more
        // than one row.
        if (matches.Count == 0)
        {
            var materialRows = await SqlRowReader.Read(c, tx,
                "SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@code AND ISNULL(Turu,0)<>5",
                erpOptions.CommandTimeoutSeconds, ct, ("@company", forms.SirketNo), ("@code", search.Trim()));
            var material = materialRows.SingleOrDefault()
                ?? throw new CardRuleException("Barkod veya malzeme kodu bulunamadı.", 400);
            // The fallback material still has to pass the card access check for the caller's
            // access.
            CheckCard(material, access.Access, false);
            // The fallback is shaped like a barcode candidate, with id 0 and sequence 1.
            matches.Add(new() { ["id"] = 0, ["materialId"] = material["MalzemeId"],
                ["code"] = material["Kodu"], ["name"] = material["Adi"], ["sequence"] = 1,
            });
        }
        await tx.CommitAsync(ct);
        return ApiResponses.Ok(matches);
    }

    /// <summary>
    /// Runs the order control service for a sales order and reports how many warnings block
    /// shipment.
    /// </summary>
    internal async Task<OrderPreShipmentControlResult> PreShipmentControl(string kind, int id,
        OrderPreShipmentControlInput input, CancellationToken ct, int loadingOrderId = 0, bool batch = false)
    {
        if (id <= 0 || input is null || string.IsNullOrWhiteSpace(input.Scope))
            throw new ArgumentException("Kontrol edilecek sipariş ve kullanıcı/şirket kapsamı gerekli.");
        DemandLive();
        VerifyListCommands();
        var access = await Authorize(kind, ct, "Duzenle");
        var context = await WriteContext(access, ct);
        // The scope sent by the client must equal the current write-context scope exactly.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        await using var connection = forms.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var source = new OrderSaveStore(connection, context, erpOptions.CommandTimeoutSeconds, VerifyListCommands);
        // These local functions are handed to the control store, so it reads the header within its
        // own transaction and re-authorizes when it needs to.
        async Task<Dictionary<string, object?>> ControlHeader(SqlTransaction t) =>
            await source.ReadHeader(t, kind, id, ct);
        async Task RecheckAccess()
        {
            var latest = await Authorize(kind, ct, "Duzenle");
            OperationAuthorityScope.Demand(access, latest);
        }
        // Non-sales orders, and users whose SiparisKontrolServisiAktif is not true, only get a
        // header read under a serializable transaction. They receive a result saying no control
        // ran, with zero warnings and an empty summary.
        if (kind != "sales" || access.User.GetValueOrDefault("SiparisKontrolServisiAktif") is not true)
        {
            await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            await ControlHeader(tx);
            await tx.CommitAsync(ct);
            return new OrderPreShipmentControlResult(id, false, 0, "");
        }
        var control = new OrderControlStore(connection, context.Company, erpOptions.CommandTimeoutSeconds, context.Access,
            3, 2);
        // This copies the company settings and replaces SirketKodu with the write context's
        // company.
        var settingsCompany = new Dictionary<string, object?>(access.Company) { ["SirketKodu"] = context.Company };
        await control.ControlOrder(id, settingsCompany, context.UserId, forms.AktifKullanici.DisplayName, ct,
            ControlHeader, RecheckAccess, true);
        VerifyListCommands();
        // Only warnings that OrderControlStore.BlocksShipment accepts are counted, and the summary
        // is built from their UyariDetay values.
        var warnings = control.CurrentWarnings.Where(OrderControlStore.BlocksShipment).ToArray();
        return new OrderPreShipmentControlResult(
            id,
            true,
            warnings.Length,
            OrderControlStore.WarningSummary(warnings.Select(w => Convert.ToString(w.GetValueOrDefault("UyariDetay")))));
    }

    /// <summary>
    /// Loads the full order graph inside the caller's transaction for printing, applying the
    /// price-field and approval rules.
    /// </summary>
    internal async Task<OrderGraph> PrintRecord(SqlConnection c, SqlTransaction t, string kind, int id, CancellationToken ct,
        bool approval = true)
    {
        DemandLive();
        if (id <= 0) throw new ArgumentException("Sipariş seçin.");
        var access = await Authorize(kind, ct, "Oku");
        // Non-admins for whom DigerYetkiFiyatTutarsalAlanlarKapali is true are refused.
        if (!forms.AktifKullanici.Admin && access.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)
            throw new ErpAccessDeniedException();
        var graph = await new OrderSaveStore(c, await WriteContext(access, ct), erpOptions.CommandTimeoutSeconds, rules.Verify)
            .LoadGraph(t, kind, id, ct);
        // When approval is on, a sales order in a company with
        // OnaylanmayanSiparislerYazdirilamasin set gets 409 if Onaylandi is false or missing and
        // OnayGerekli or MobilSiparis is true. An unapproved order with neither flag still prints.
        if (approval && kind == "sales" && access.Company.GetValueOrDefault("OnaylanmayanSiparislerYazdirilamasin") is true
            && graph.Header.GetValueOrDefault("Onaylandi") is not true
            && (graph.Header.GetValueOrDefault("OnayGerekli") is true || graph.Header.GetValueOrDefault("MobilSiparis") is true))
            throw new CardRuleException("Sipariş yazdırılabilmesi için onay gerekli.", 409);
        return graph;
    }
    /// <summary>
    /// The version covers the header and the lines together, so a change to any line changes it.
    /// </summary>
    internal static string PrintVersion(OrderGraph graph) => AccountingVoucherStore.Version(
        new { Header = graph.Header, Lines = graph.Lines });

    internal async Task<OrderPrintState> PrintState(string kind, int id, CancellationToken ct, bool approval = false)
    {
        await forms.YukleAsync(ct);
        await using var c = forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The transaction is never committed, so disposing it rolls it back and nothing is
        // written. approval defaults to false here.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var graph = await PrintRecord(c, t, kind, id, ct, approval);
        return new(PrintVersion(graph), S(graph.Header, "No"));
    }

    internal async Task<object> SetPrintState(string kind, int id, OrderPrintStateInput input, CancellationToken ct)
    {
        if (input.Action is not ("printed" or "unprinted")) throw new ArgumentException("Yazdırma işlemi geçersiz.");
        await forms.YukleAsync(ct);
        await using var c = forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // DocumentPrint decides whether the approval gate applies.
        var graph = await PrintRecord(c, t, kind, id, ct, input.DocumentPrint);
        // Optimistic check: the version the client read through PrintState must still match,
        // otherwise 409.
        if (PrintVersion(graph) != input.Version)
            throw new CardRuleException("Sipariş değişti; yeniden deneyin.", 409);
        // Printing increments the stored count with overflow checking, so 2 becomes 3; unprinted
        // resets it to 0.
        int count = input.Action == "printed" ? checked((int)N(graph.Header, "YazdirlimaSayisi") + 1) : 0;
        // Goruntulenmedi is cleared only for document prints. The row is matched by both order id
        // and company.
        await SqlRowReader.Read(c, t,
            """
            UPDATE dbo.Siparisler SET YazdirlimaSayisi=@count,YazdirmaZamani=@now,
            Goruntulenmedi=CASE WHEN @document=1 THEN 0 ELSE Goruntulenmedi END
            WHERE SiparisId=@id AND SirketKodu=@company; SELECT @count Count
            """, erpOptions.CommandTimeoutSeconds, ct,
            ("@document", input.DocumentPrint), ("@count", count), ("@now", DateTime.Now),
            ("@id", id), ("@company", forms.SirketNo));
        // The log entry is flagged as a change, with no insert and no delete.
        await SqlRowReader.Read(c, t,
            "INSERT dbo.Log(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@now,@header,@details,@user,@name,3,2,@id,@company,0,1,0); SELECT @id Id",
            erpOptions.CommandTimeoutSeconds, ct,
            ("@now", DateTime.Now), ("@header", "Web App · Sipariş yazdırma durumu"),
            ("@details", "Web App · Sipariş No: " + S(graph.Header, "No") + " · " + input.Action),
            ("@user", forms.AktifKullanici.Id), ("@name", forms.AktifKullanici.UserName + " · Web App"),
            ("@id", id), ("@company", forms.SirketNo));
        // Rules are verified after both writes but before commit. If verification throws, disposal
        // rolls back both the count and the log.
        rules.Verify();
        await t.CommitAsync(ct);
        return new { printCount = count };
    }

    /// <summary>
    /// Builds an unsaved order draft from a quote graph: the new-order editor payload, filled with
    /// the quote's header fields and its lines that still have quantity available.
    /// </summary>
    internal async Task<object> QuoteConversionDraft(SqlConnection c, SqlTransaction t, string kind, QuoteEditorGraph graph, CancellationToken ct)
    {
        DemandLive();
        // The draft starts from the editor payload for a new record, which requires the add right.
        var data = JsonSerializer.SerializeToNode(await Open(kind, ct, "Ekle"), ErpDecimalJson.Api)!.AsObject();
        var row = data["header"]!.AsObject();
        var source = graph.Header;
        // Only the listed header fields are copied, and only when the quote has them.
        foreach (var name in new[] { "CariId", "BolumKodu", "AmbarId", "PlasiyerId", "CariSubeId", "BelgeNo",
            "Ozelkod", "YetkiKodu", "GizliAciklama", "DovizTuru", "DovizKuru", "Durumu", "DisTicaret", "IhracatId", "IthalatId" })
            if (source.TryGetValue(name, out var value)) row[name] = JsonSerializer.SerializeToNode(value, ErpDecimalJson.Api);
        foreach (var value in DocumentTradeLink.Read(source))
            row[value.Key] = JsonSerializer.SerializeToNode(value.Value, ErpDecimalJson.Api);
        // The number is blanked and the description is prefixed with the quote number.
        row["No"] = "";
        row["Aciklama"] = "Teklif : " + S(source, "No") + " " + S(source, "Aciklama");
        var scale = await ErpPricePrecision.Read(c, "SiparisDetaylari", ct, t);
        var rows = new List<Dictionary<string, object?>>();
        var lineIds = new List<int>();
        // Only quote lines with a positive WebAvailableQuantity become order lines.
        foreach (var selected in graph.Lines.Where(l => N(l, "WebAvailableQuantity") > 0))
        {
            // Each line's material must exist in the current company; otherwise access is denied.
            var material = (await SqlRowReader.Read(c, t,
                "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",
                erpOptions.CommandTimeoutSeconds, ct, ("@id", (int)N(selected, "MalzemeId")), ("@company", forms.SirketNo)))
                .SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // The line copy compares keys case-insensitively, so source keys differing only by
            // case would make it throw. Ids are reset and the quote line id is kept in
            // WebQuoteLineId. For example, 4 available with BrmCarpani 12 gives Miktar 4 and
            // AnaMiktari 48.
            rows.Add(new(selected, StringComparer.OrdinalIgnoreCase)
            {
                ["WebSerialTracked"] = material.GetValueOrDefault("TeknikServisTakipli") is true,
                ["ID"] = 0, ["SiparisId"] = 0, ["WebQuoteLineId"] = (int)N(selected, "ID"),
                ["Kodu"] = S(material, "Kodu"), ["MalzemeAdi"] = S(material, "Adi"),
                ["Miktar"] = N(selected, "WebAvailableQuantity"),
                ["AnaMiktari"] = N(selected, "WebAvailableQuantity") * N(selected, "BrmCarpani"),
                ["GerceklesenMiktar"] = 0m, ["GerceklesenAnaMiktar"] = 0m,
                ["units"] = InvoiceUnits.Read(material), ["priceScale"] = scale,
                ["materialVersion"] = CardRecordValues.Version(material),
            });
            lineIds.Add((int)N(selected, "ID"));
        }
        // The lookup is skipped when CariId is 0. The name is empty when no customer row is found.
        var customers = (int)N(source, "CariId") == 0 ? null : (await SqlRowReader.Read(c, t,
            "SELECT Kodu,Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
            erpOptions.CommandTimeoutSeconds, ct, ("@id", (int)N(source, "CariId")), ("@company", forms.SirketNo))).SingleOrDefault();
        data["customerName"] = customers is null ? "" : S(customers, "Kodu") + " · " + S(customers, "Adi");
        data["id"] = 0;
        data["version"] = "";
        data["lines"] = JsonSerializer.SerializeToNode(rows, ErpDecimalJson.Api);
        // The reference holds the quote id, the quote graph's version and the ids of the converted
        // lines.
        data["quoteConversion"] = JsonSerializer.SerializeToNode(new QuoteOrderReference(
            (int)N(source, "TeklifId"), graph.Version, lineIds.ToArray()), ErpDecimalJson.Api);
        return data;
    }
    /// <summary>
    /// Reads a sales order header for risk approval, using the caller's connection and transaction
    /// and requiring only the read right.
    /// </summary>
    internal async Task<Dictionary<string, object?>> RiskApprovalHeader(SqlConnection connection, SqlTransaction tx,
        int id, CancellationToken ct)
    {
        DemandLive();
        var access = await Authorize("sales", ct, "Oku");
        return await new OrderSaveStore(connection, await WriteContext(access, ct),
            erpOptions.CommandTimeoutSeconds, rules.Verify).ReadHeader(tx, "sales", id, ct);
    }

    private async Task MobileContext(string kind, bool enabled, CancellationToken ct)
    {
        // Does nothing unless the mobile context is enabled.
        if (!enabled) return;
        // The return value is discarded; the call runs before forms are loaded.
        OrderDocumentTypes.Get(kind);
        await forms.YukleAsync(ct);
        var user = await identities.FindAsync(forms.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        // Read permission on 15-2-3 is tried first, and sales may fall back to 2-2-5; if neither
        // applies, access is denied.
        string permissionProgram = await identities.CustomerPermission(user, "Oku", ct, "15-2-3") ? "15-2-3"
            : kind == "sales" && await identities.CustomerPermission(user, "Oku", ct, "2-2-5") ? "2-2-5" : throw new ErpAccessDeniedException();
        // Awaited for its checks; the returned customers are not used.
        await identities.CustomersAsync(user, forms.SirketNo, ct, permissionProgram);
    }
}
