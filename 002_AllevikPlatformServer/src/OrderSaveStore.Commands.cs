/*
 * Runs the order commands that change a saved order in place: delete, cancel or close, location,
 * approval, list commands, realisation maintenance, descriptive fields, invoice auto-linking and
 * lot plans. Previews go through Read, and changes go through Write. Write runs the action, then
 * the caller's recheck, then verify, and commits only if all three succeed. Most changes reload
 * the order through Current with the client's version, write with Execute, refresh quantities
 * through Realisation where lines change, and end with Log in the same transaction. Everything is
 * bound to context.Company.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The order commands that change a saved order without a full save. Each previews what it will
/// do (with the order's version), and applies only when confirmed against that version: recheck
/// re-authorizes inside the transaction, verify runs before the commit, and the change is logged.
/// Durumu is the order's status: 0 open, 1 closed, 2 cancelled.
/// </summary>
internal sealed partial class OrderSaveStore
{
    /// <summary>
    /// When a caller passes a shared transaction, Write neither commits nor disposes it; the
    /// caller's owner does. Any exception from the action, recheck or verify skips the commit.
    /// Disposing an uncommitted SqlTransaction rolls it back, so the logged change and its data
    /// stay together.
    /// </summary>
    async Task<T> Write<T>(Func<SqlTransaction, Task<T>> action, Func<Task> recheck, CancellationToken ct, SqlTransaction? shared = null)
    {
        // Serializable isolation keeps the ranges read by the action locked, so counts and checks
        // stay true until commit.
        var t = shared ?? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // The recheck runs after the action, inside the same transaction. Its rights check
            // therefore sees the state that is about to be committed.
            var result = await action(t);
            await recheck();
            verify();
            if (shared == null) await t.CommitAsync(ct);
            return result;
        }
        finally
        {
            if (shared == null) await t.DisposeAsync();
        }
    }

    /// <summary>
    /// RepeatableRead holds the read rows until the commit. Each preview then reports one
    /// consistent state, including the version returned to the client.
    /// </summary>
    async Task<T> Read<T>(Func<SqlTransaction, Task<T>> action, CancellationToken ct)
    {
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var result = await action(t);
        await t.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// The header text is prefixed with "Web App · ". The delete flag is passed on for deleted
    /// orders.
    /// </summary>
    Task Log(SqlTransaction t, int id, string header, CancellationToken ct, bool delete = false) =>
        ErpBusinessLog.Write(connection, t, timeout, context.Company!, context.UserId, context.UserName, 3, 2, id, "Web App · " + header, false, ct, delete);

    Task Execute(SqlTransaction t, string sql, CancellationToken ct, params (string, object?)[] args) =>
        Rows(t, sql + "; SELECT 1 Done", ct, [.. args, ("@company", context.Company)]);

    /// <summary>
    /// An unknown action throws before any transaction starts.
    /// </summary>
    static string ActionTitle(string action) => action switch
    {
        "delete" => "Siparişi sil",
        "cancel" => "Siparişi iptal et",
        "close" => "Siparişi kapat",
        _ => throw new ArgumentException("Sipariş işlemi geçersiz.")
    };

    /// <summary>
    /// What stops delete, cancel or close: a realised line stops delete and cancel; an order
    /// already cancelled stops everything. Rejecting an approval needs an order awaiting it.
    /// </summary>
    static List<string> Blockers(OrderGraph graph, string action, bool rejectApproval)
    {
        // All blockers are collected for the preview. Apply raises only the first one, as a 409.
        var blockers = new List<string>();
        // Status 2 means cancelled, so a cancelled order blocks every action, including close.
        if (N(graph.Header, "Durumu") == 2m) blockers.Add("Sipariş zaten iptal edilmiş.");
        if (action is "delete" or "cancel" && graph.Lines.Any(Realised)) blockers.Add("Sevk veya fatura edilmiş kalemleri olan sipariş silinemez veya iptal edilemez.");
        // This only fires when Onaylandi holds a boolean true; null or false does not block.
        if (rejectApproval && graph.Header.GetValueOrDefault("Onaylandi") is true) blockers.Add("Onaylanmış siparişin onayı reddedilemez.");
        return blockers;
    }

    /// <summary>
    /// The preview is read without a version check. The returned version is what Apply must send
    /// back.
    /// </summary>
    internal Task<object> Preview(string kind, int id, string action, CancellationToken ct, bool rejectApproval = false) => Read<object>(async t =>
    {
        var title = ActionTitle(action);
        var graph = await LoadGraph(t, kind, id, ct);
        return new { action, title, number = S(graph.Header, "No"), version = Version(graph), lines = graph.Lines.Count, blockers = Blockers(graph, action, rejectApproval) };
    }, ct);

    internal Task<object> Apply(string kind, int id, string action, OrderActionInput input, CancellationToken ct, Func<Task> recheck,
        bool rejectApproval = false, SqlTransaction? shared = null)
    {
        var title = ActionTitle(action);
        // Unconfirmed input is refused before any transaction opens.
        if (input is null || !input.Confirmed) throw new ArgumentException("Önizlemeyi kontrol edip işlemi onaylayın.");
        return Write<object>(async t =>
        {
            // Blockers are checked again on the graph loaded inside the write. A change made since
            // the preview is therefore caught.
            var graph = await Current(t, kind, id, input.Version, ct);
            if (Blockers(graph, action, rejectApproval) is { Count: > 0 } blockers) throw new CardRuleException(blockers[0], 409);
            // Documents and lines are deleted before the header.
            if (action == "delete")
                await Execute(t, "DELETE FROM dbo.SiparisDokuman WHERE BelgeId=@id; DELETE FROM dbo.SiparisDetaylari WHERE SiparisId=@id AND SirketKodu=@company; " +
                    "DELETE FROM dbo.Siparisler WHERE SiparisId=@id AND SirketKodu=@company", ct, ("@id", id));
            else
                await Execute(t, "UPDATE dbo.Siparisler SET Durumu=@status,OnayReddedildi=CASE WHEN @reject=1 THEN 1 ELSE OnayReddedildi END," +
                    "IptalNedeni=CASE WHEN @reason=N'' THEN IptalNedeni ELSE @reason END WHERE SiparisId=@id AND SirketKodu=@company", ct,
                    ("@status", action == "cancel" ? 2 : 1), ("@reject", rejectApproval), ("@reason", input.Reason ?? ""), ("@id", id));
            await Log(t, id, title + " · " + S(graph.Header, "No"), ct, action == "delete");
            return new { id, action, done = true };
        }, recheck, ct, shared);
    }

    /// <summary>The delivery location of the order: latitude within ±90, longitude within ±180.</summary>
    internal Task<object> Location(string kind, int id, OrderLocationInput input, CancellationToken ct, Func<Task> recheck)
    {
        // For example, a latitude of 90.5 or a longitude of -181 is rejected, and so is an address
        // over 500 characters.
        if (input is null || Math.Abs(input.Latitude) > 90m || Math.Abs(input.Longitude) > 180m || input.Address?.Length > 500)
            throw new ArgumentException("Konum bilgisi geçersiz.");
        return Write<object>(async t =>
        {
            // The graph is loaded only for its version check; its rows are not used.
            await Current(t, kind, id, input.Version, ct);
            await Execute(t, "UPDATE dbo.Siparisler SET KonumLatitude=@lat,KonumLongitude=@lng,TeslimAdresi=@address WHERE SiparisId=@id AND SirketKodu=@company", ct,
                ("@lat", input.Latitude), ("@lng", input.Longitude), ("@address", input.Address ?? ""), ("@id", id));
            await Log(t, id, "Sipariş konumu", ct);
            return new { id, saved = true };
        }, recheck, ct);
    }

    /// <summary>
    /// The approval of an order: "approve" or "unapprove". Without input it reads the state. The
    /// user needs the approval right of the kind (AlinanSiparisOnayYetkisi /
    /// VerilenSiparisOnayYetkisi); a realised order cannot lose its approval.
    /// </summary>
    internal async Task<object> Workflow(string kind, int id, string action, OrderWorkflowInput? input, CancellationToken ct, Func<Task> recheck)
    {
        // The action is checked before the read-only branch, so even a state query needs a valid
        // action.
        if (action is not ("approve" or "unapprove")) throw new ArgumentException("Onay işlemi geçersiz.");
        // Without input, nothing is written and no approval right is needed.
        if (input is null)
            return await Read<object>(async t =>
            {
                var graph = await LoadGraph(t, kind, id, ct);
                return new { id, approved = graph.Header.GetValueOrDefault("Onaylandi") is true, required = graph.Header.GetValueOrDefault("OnayGerekli") is true, version = Version(graph) };
            }, ct);
        // Purchases use VerilenSiparisOnayYetkisi; every other kind uses AlinanSiparisOnayYetkisi.
        // Anything but a stored true denies access.
        if (context.User.GetValueOrDefault(kind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi") is not true)
            throw new ErpAccessDeniedException();
        return await Write<object>(async t =>
        {
            var graph = await Current(t, kind, id, input.Version, ct);
            // Only unapproving is blocked by realised lines; approving is not.
            if (action == "unapprove" && graph.Lines.Any(Realised)) throw new CardRuleException("Gerçekleşmiş siparişin onayı kaldırılamaz.", 409);
            await Execute(t, "UPDATE dbo.Siparisler SET Onaylandi=@approved,OnaylayanKullaniciId=@user,OnayTarihi=@now,OnayAciklama=@note WHERE SiparisId=@id AND SirketKodu=@company", ct,
                ("@approved", action == "approve"), ("@user", context.UserId), ("@now", DateTime.Now), ("@note", input.Note ?? ""), ("@id", id));
            await Log(t, id, action == "approve" ? "Sipariş onayı" : "Sipariş onayı kaldırıldı", ct);
            return new { id, approved = action == "approve" };
        }, recheck, ct);
    }

    /// <summary>
    /// This count decides whether a list command has anything to do. Close counts 1 only for an
    /// open order (status 0), and open only for a closed one (status 1), so a cancelled order gives
    /// 0 for both. Cancel-remaining counts lines that are not yet cancelled with realised below
    /// ordered. For example, Miktar 10 with 4 realised counts. Any other action counts the lines
    /// RealisedSql finds out of step.
    /// </summary>
    async Task<int> ListCommandCount(SqlTransaction t, OrderGraph graph, string action, CancellationToken ct) => action switch
    {
        "close" => N(graph.Header, "Durumu") == 0m ? 1 : 0,
        "open" => N(graph.Header, "Durumu") == 1m ? 1 : 0,
        "cancel-remaining" => graph.Lines.Count(l => l.GetValueOrDefault("KalemSevkIptal") is not true && N(l, "GerceklesenMiktar") < N(l, "Miktar")),
        "restore-remaining" => graph.Lines.Count(l => l.GetValueOrDefault("KalemSevkIptal") is true),
        _ => (await Rows(t, RealisedSql("SELECT COUNT(*) Count FROM dbo.SiparisDetaylari d ", "AND d.SiparisId=@id"), ct,
            ("@company", context.Company), ("@id", N(graph.Header, "SiparisId")))).Sum(r => (int)N(r, "Count"))
    };

    /// <summary>The order lines whose realised quantity differs from the invoice and dispatch lines linked to them.</summary>
    static string RealisedSql(string head, string filter) => head +
        "OUTER APPLY(SELECT ISNULL(SUM(b.Miktar),0) Miktar,ISNULL(SUM(b.AnaMiktari),0) AnaMiktari FROM dbo.BelgeDetaylari b WHERE b.SiparisId=d.ID AND b.SirketKodu=d.SirketKodu) s " +
        "WHERE d.SirketKodu=@company " + filter + " AND (ISNULL(d.GerceklesenMiktar,0)<>s.Miktar OR ISNULL(d.GerceklesenAnaMiktar,0)<>s.AnaMiktari)";

    /// <summary>
    /// The affected count comes from the same ListCommandCount that Apply uses, so the preview
    /// shows what the command will change.
    /// </summary>
    internal Task<object> ListCommandPreview(string kind, int id, string action, CancellationToken ct) => Read<object>(async t =>
    {
        var title = OrderListCommandRules.Title(action);
        var graph = await LoadGraph(t, kind, id, ct);
        return new { action, title, number = S(graph.Header, "No"), version = Version(graph), affected = await ListCommandCount(t, graph, action, ct) };
    }, ct);

    internal Task<object> ApplyListCommand(string kind, int id, string action, OrderListCommandInput input, CancellationToken ct, Func<Task> recheck)
    {
        var title = OrderListCommandRules.Title(action);
        if (!input.Confirmed) throw new ArgumentException("Önizlemeyi kontrol edip komutu onaylayın.");
        return Write<object>(async t =>
        {
            var graph = await Current(t, kind, id, input.Version, ct);
            // The count is recomputed on the locked graph rather than trusted from the preview.
            var affected = await ListCommandCount(t, graph, action, ct);
            // A command with nothing to change is refused with 409, so no empty change is logged.
            if (affected == 0) throw new CardRuleException("Komutun değiştireceği kayıt yok.", 409);
            await Execute(t, action switch
            {
                "close" => "UPDATE dbo.Siparisler SET Durumu=1 WHERE SiparisId=@id AND SirketKodu=@company",
                "open" => "UPDATE dbo.Siparisler SET Durumu=0 WHERE SiparisId=@id AND SirketKodu=@company",
                "cancel-remaining" => "UPDATE dbo.SiparisDetaylari SET KalemSevkIptal=1 WHERE SiparisId=@id AND SirketKodu=@company AND ISNULL(GerceklesenMiktar,0)<Miktar",
                "restore-remaining" => "UPDATE dbo.SiparisDetaylari SET KalemSevkIptal=0 WHERE SiparisId=@id AND SirketKodu=@company",
                _ => RealisedSql("UPDATE d SET GerceklesenMiktar=s.Miktar,GerceklesenAnaMiktar=s.AnaMiktari FROM dbo.SiparisDetaylari d ", "AND d.SiparisId=@id")
            }, ct, ("@id", id));
            // Line-level commands change quantities or cancellation flags, so the order's
            // realisation is refreshed. Close and open touch only the header.
            if (action is not ("close" or "open")) await Realisation(t, id, ct);
            await Log(t, id, title + " · " + S(graph.Header, "No"), ct);
            return new { id, action, affected };
        }, recheck, ct);
    }

    /// <summary>
    /// The dispatch maintenance: over the sales (this context) and purchase orders dated From to
    /// To, the lines whose realised quantities differ from their linked document lines. Without
    /// confirmation it only counts them; confirmed, it repairs them.
    /// </summary>
    internal async Task<object> Maintenance(OrderMaintenanceInput input, CancellationToken ct, Func<Task> recheck, OrderWriteContext purchases)
    {
        // The year bounds keep both dates within SQL Server datetime range, including To plus one
        // day. The purchase context must belong to the same company.
        if (input is null || input.From.Year < 1753 || input.To.Year > 9998 || input.From > input.To || purchases.Company != context.Company)
            throw new ArgumentException("Bakım tarih aralığı geçersiz.");
        // Turu IN(1,2) covers the order types of both kinds at once. The range is half-open: From
        // = To = one day covers that whole day.
        const string Range = "AND d.SiparisId IN(SELECT SiparisId FROM dbo.Siparisler WHERE SirketKodu=@company AND Turu IN(1,2) AND Tarih>=@from AND Tarih<@to)";
        (string, object?)[] args = [("@company", context.Company), ("@from", input.From.Date), ("@to", input.To.Date.AddDays(1))];
        if (!input.Confirmed)
            return await Read<object>(async t => new
            {
                lines = (await Rows(t, RealisedSql("SELECT COUNT(*) Count FROM dbo.SiparisDetaylari d ", Range), ct, args)).Sum(r => (int)N(r, "Count")),
                repaired = false
            }, ct);
        return await Write<object>(async t =>
        {
            // OUTPUT returns the order id of each changed line.
            var changed = await Rows(t, RealisedSql("UPDATE d SET GerceklesenMiktar=s.Miktar,GerceklesenAnaMiktar=s.AnaMiktari OUTPUT INSERTED.SiparisId FROM dbo.SiparisDetaylari d ", Range), ct, args);
            // Distinct makes each order's realisation refresh run once, however many of its lines
            // changed.
            foreach (var order in changed.Select(r => (int)N(r, "SiparisId")).Distinct()) await Realisation(t, order, ct);
            return new { lines = changed.Count, repaired = true };
        }, recheck, ct);
    }

    /// <summary>The descriptive header fields of a saved order, editable even when its lines are realised.</summary>
    internal Task<object> SaveMetadata(string kind, int id, OrderMetadataInput input, CancellationToken ct, Func<Task> recheck)
    {
        if (input is null || input.Description?.Length > 500 || input.PrivateDescription?.Length > 500 || input.SpecialCode?.Length > 50 || input.DocumentNumber?.Length > 50)
            throw new ArgumentException("Sipariş açıklama alanları geçersiz.");
        return Write<object>(async t =>
        {
            await Current(t, kind, id, input.Version, ct);
            await Execute(t, "UPDATE dbo.Siparisler SET Aciklama=@description,GizliAciklama=@private,Ozelkod=@code,BelgeNo=@document WHERE SiparisId=@id AND SirketKodu=@company", ct,
                ("@description", input.Description ?? ""), ("@private", input.PrivateDescription ?? ""), ("@code", input.SpecialCode ?? ""),
                ("@document", input.DocumentNumber ?? ""), ("@id", id));
            await Log(t, id, "Sipariş açıklamaları", ct);
            // The new version is returned so the client can send another command without a fresh
            // preview.
            return new { id, version = Version(await LoadGraph(t, kind, id, ct)) };
        }, recheck, ct);
    }

    /// <summary>
    /// Links sales invoice lines (Turu 8, 9) dated From to To that name no order to the open sales
    /// order line of the same customer and material, the oldest order first, up to its open
    /// quantity. Without execute it lists the links it would make.
    /// </summary>
    internal async Task<object> AutoLink(OrderAutoLinkInput input, bool execute, CancellationToken ct, Func<Task> recheck)
    {
        // TOP(1001) lets a range of more than 1000 lines be detected. CROSS APPLY picks the line
        // of the oldest open sales order (Turu 2) for the same customer and material whose open
        // quantity covers the whole invoice quantity, with ties broken by line ID. Invoice lines
        // with no such order line are dropped.
        const string Candidates = "SELECT TOP(1001) b.ID InvoiceLineId,b.BelgeId,b.Miktar,b.AnaMiktari,x.ID OrderLineId,x.SiparisId FROM dbo.BelgeDetaylari b " +
            "JOIN dbo.Belgeler h ON h.BelgeId=b.BelgeId AND h.Turu=b.Turu AND h.SirketKodu=b.SirketKodu " +
            "CROSS APPLY(SELECT TOP(1) d.ID,d.SiparisId FROM dbo.SiparisDetaylari d JOIN dbo.Siparisler o ON o.SiparisId=d.SiparisId " +
            "WHERE o.SirketKodu=@company AND o.Turu=2 AND ISNULL(o.Durumu,0)=0 AND o.CariId=h.CariId AND d.MalzemeId=b.MalzemeId " +
            "AND ISNULL(d.KalemSevkIptal,0)=0 AND d.Miktar-ISNULL(d.GerceklesenMiktar,0)>=b.Miktar ORDER BY o.Tarih,d.ID) x " +
            "WHERE b.SirketKodu=@company AND b.Turu IN(8,9) AND ISNULL(b.SiparisId,0)=0 AND h.Tarih>=@from AND h.Tarih<@to AND (@customer=0 OR h.CariId=@customer) ORDER BY h.Tarih,b.ID";
        (string, object?)[] args = [("@company", context.Company), ("@from", input.From.Date), ("@to", input.To.Date.AddDays(1)), ("@customer", input.CustomerId)];
        // The preview returns up to 1001 candidates without raising the limit error; only the
        // linking run enforces it.
        if (!execute) return await Read<object>(async t => new { items = await Rows(t, Candidates, ct, args), linked = 0 }, ct);
        if (!input.Confirmed) throw new ArgumentException("Önizlemeyi kontrol edip bağlantıyı onaylayın.");
        return await Write<object>(async t =>
        {
            // Candidates are chosen again inside the serializable write, not taken from the
            // preview.
            var items = await Rows(t, Candidates, ct, args);
            if (items.Count > 1000) throw new CardRuleException("Bağlanacak kalem sayısı 1.000'i aşıyor; tarih aralığını daraltın.");
            foreach (var item in items)
            {
                // The invoice line is linked only if it is still unlinked. The order line's
                // realised quantities grow by the invoice line's quantities.
                await Execute(t, "UPDATE dbo.BelgeDetaylari SET SiparisId=@line WHERE ID=@invoiceLine AND SirketKodu=@company AND ISNULL(SiparisId,0)=0; " +
                    "UPDATE dbo.SiparisDetaylari SET GerceklesenMiktar=ISNULL(GerceklesenMiktar,0)+@quantity,GerceklesenAnaMiktar=ISNULL(GerceklesenAnaMiktar,0)+@main WHERE ID=@line AND SirketKodu=@company", ct,
                    ("@line", item["OrderLineId"]), ("@invoiceLine", item["InvoiceLineId"]), ("@quantity", item["Miktar"]), ("@main", item["AnaMiktari"]));
                await Realisation(t, (int)N(item, "SiparisId"), ct);
            }
            // One log entry with id 0 records the whole run and its count.
            await Log(t, 0, "Sipariş-fatura otomatik bağlantı · " + items.Count, ct);
            return new { items, linked = items.Count };
        }, recheck, ct);
    }

    /// <summary>
    /// The line must belong to the sales order loaded through LoadGraph. A line id from another
    /// order gives access denied.
    /// </summary>
    async Task<Dictionary<string, object?>> LotLine(SqlTransaction t, int orderId, int lineId, CancellationToken ct)
    {
        var graph = await LoadGraph(t, "sales", orderId, ct);
        return graph.Lines.SingleOrDefault(l => (int)N(l, "ID") == lineId) ?? throw new ErpAccessDeniedException();
    }

    /// <summary>The cutting lots planned for a sales order line (dbo.SiparisDetayLotlari).</summary>
    internal Task<object> LotPlanning(int orderId, int lineId, CancellationToken ct) => Read<object>(async t =>
    {
        var line = await LotLine(t, orderId, lineId, ct);
        // The version is hashed over the line and its current lots, so a change to either
        // invalidates a saved plan.
        var lots = await Rows(t, "SELECT LotId lotId,Miktar quantity FROM dbo.SiparisDetayLotlari WITH(HOLDLOCK) WHERE SiparisDetayId=@line AND SirketKodu=@company ORDER BY Id", ct,
            ("@line", lineId), ("@company", context.Company));
        return new { lineId, quantity = N(line, "Miktar"), lots, version = AccountingVoucherStore.Version(new { line, lots }) };
    }, ct);

    /// <summary>
    /// Replaces a line's lot plan: distinct lots of the company with positive quantities that
    /// together do not exceed the line's quantity.
    /// </summary>
    internal Task<object> SaveLotPlanning(int orderId, int lineId, OrderLotInput input, CancellationToken ct, Func<Task> recheck)
    {
        // This rejects a missing list, null entries, lot ids or quantities not above zero, and a
        // lot named twice. An empty list passes and clears the plan.
        if (input?.Lots is null || input.Lots.Any(l => l is null || l.LotId <= 0 || l.Quantity <= 0m) || input.Lots.GroupBy(l => l.LotId).Any(g => g.Count() > 1))
            throw new ArgumentException("Lot planı geçersiz.");
        return Write<object>(async t =>
        {
            var line = await LotLine(t, orderId, lineId, ct);
            // UPDLOCK with HOLDLOCK keeps another session from changing these lots between the
            // version check and the replace.
            var lots = await Rows(t, "SELECT LotId lotId,Miktar quantity FROM dbo.SiparisDetayLotlari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisDetayId=@line AND SirketKodu=@company ORDER BY Id", ct,
                ("@line", lineId), ("@company", context.Company));
            if (AccountingVoucherStore.Version(new { line, lots }) != input.Version) throw new CardRuleException("Lot planı başka bir oturumda değişti.", 409);
            // For example, a line of 10 with lots of 6 and 5 (11) is rejected; 6 and 4 pass.
            if (input.Lots.Sum(l => l.Quantity) > N(line, "Miktar")) throw new CardRuleException("Planlanan lot miktarı kalem miktarını aşıyor.");
            // The old plan is deleted before the new lots are inserted. A lot that then turns out
            // missing throws, which rolls back the delete as well.
            await Execute(t, "DELETE FROM dbo.SiparisDetayLotlari WHERE SiparisDetayId=@line AND SirketKodu=@company", ct, ("@line", lineId));
            foreach (var lot in input.Lots)
            {
                // Each lot must exist in this company; an unknown id gives access denied.
                var found = await Rows(t, "SELECT Id FROM dbo.Lotlar WITH(HOLDLOCK) WHERE Id=@lot AND SirketKodu=@company", ct, ("@lot", lot.LotId), ("@company", context.Company));
                if (found.Count != 1) throw new ErpAccessDeniedException();
                await Execute(t, "INSERT dbo.SiparisDetayLotlari(SirketKodu,SiparisId,SiparisDetayId,LotId,Miktar) VALUES(@company,@order,@line,@lot,@quantity)", ct,
                    ("@order", orderId), ("@line", lineId), ("@lot", lot.LotId), ("@quantity", lot.Quantity));
            }
            await Log(t, orderId, "Sipariş kalemi lot planı", ct);
            return new { lineId, lots = input.Lots.Length };
        }, recheck, ct);
    }
}
