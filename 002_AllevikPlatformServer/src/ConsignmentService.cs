/*
 * Serves the consignment screens: lists of received and sent consignment lines with what each
 * received line still has outstanding, the invoice behind a received line, serials of a line, and
 * bank movements taken in as consignment money. Every call passes through With, which checks the
 * right on program 2-2-15 (a read, or a write bound to a scope), takes the company context and
 * opens a company connection for the one action. Writes run in serializable transactions and
 * compare the version the screen got from PrepareDispatch or Open before they change anything. A
 * shipment line's EmanetSevkId is what later lowers its source line's outstanding quantity.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Consignment (emanet) materials and shipments, and consignment money. Materials are lines of
/// consignment dispatches (Belgeler.Turu 15 received, 16 sent); a shipment line points at its
/// source line through BelgeDetaylari.EmanetSevkId (see LotConsignmentLinks). Money is bank
/// movements flagged EmaneteAlindi (see BankVoucherStore). Guessed, as nothing else names them:
/// the program code 2-2-15, the kinds "received"/"sent"/"outstanding", the serial table
/// dbo.SeriNumaralari (BelgeDetayId), the invoice link Belgeler.FaturaId, and the columns the
/// shipment insert writes. Demo mode reads nothing and never writes.
/// </summary>
internal sealed class ConsignmentService(FormMenu menu, CrmAccess access, AccountingAuditService authorization, ErpDatabaseSettings settings)
{
    /// <summary>
    /// The program code every right check and the audit context use.
    /// </summary>
    const string Code = "2-2-15";
    int Timeout => settings.CommandTimeoutSeconds;

    /// <summary>
    /// Runs one action on a fresh company connection, which is disposed once the awaited action
    /// ends.
    /// </summary>
    async Task<T> With<T>(string operation, string? scope, Func<SqlConnection, BankContext, Task<T>> action, CancellationToken ct)
    {
        // A null scope means a read check; a scope means a write of that operation within the
        // scope the screen was given.
        if (scope == null) await access.Demand(Code, operation, ct); else await access.Write(Code, operation, scope, ct);
        // The right check comes before the context, so a denied user never opens a connection.
        var (context, _) = await authorization.Access(Code, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await action(connection, context);
    }

    Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction? tx, BankContext context, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(c, tx, sql, Timeout, ct, [("@company", context.Company), .. args]);

    // Outstanding = received quantity less what shipment lines (EmanetSevkId) already took.
    const string Lines = "SELECT d.*,b.No BelgeNo,b.Tarih,b.CariId,b.Turu BelgeTuru,d.Miktar-ISNULL((SELECT SUM(s.Miktar) FROM dbo.BelgeDetaylari s WHERE s.SirketKodu=@company AND s.EmanetSevkId=d.ID AND s.ID<>d.ID),0) Kalan FROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company";

    /// <summary>
    /// Kind picks the document type. The outstanding kind is the received list with only lines that
    /// still have Kalan &gt; 0.
    /// </summary>
    internal async Task<object> Materials(string kind, int materialId, int customerId, DateTime? from, DateTime? to, CancellationToken ct)
    {
        // The kind is checked before demo mode, so an unknown kind is a 400 even in demo.
        var type = kind switch { "received" or "outstanding" => 15, "sent" => 16, _ => throw new ArgumentException("Emanet listesi türü geçersiz.") };
        // Demo still demands the read right, then returns an empty list without touching the
        // database.
        if (access.Demo) { await access.Demand(Code, "Oku", ct); return new { rows = Array.Empty<object>() }; }
        return await With("Oku", null, async (c, context) =>
        {
            // Kalan comes from the Lines query. For example, a received line of 10 with shipment
            // lines of 3 and 4 has Kalan 3 and stays in the outstanding list. With no shipment
            // lines the ISNULL gives Kalan equal to Miktar. A zero material or customer id means
            // no filter. The end date moves to the next midnight and is compared with <, so every
            // time on the last day is included.
            var rows = await Rows(c, null, context, "SELECT * FROM (" + Lines + " AND b.Turu=@type AND (@material=0 OR d.MalzemeId=@material) AND (@customer=0 OR b.CariId=@customer) AND (@from IS NULL OR b.Tarih>=@from) AND (@to IS NULL OR b.Tarih<@to)) x WHERE @outstanding=0 OR x.Kalan>0 ORDER BY Tarih,ID", ct,
                ("@type", type), ("@material", materialId), ("@customer", customerId), ("@from", from), ("@to", to?.Date.AddDays(1)), ("@outstanding", kind == "outstanding"));
            return (object)new { rows = AccountingAuditService.Wire(rows) };
        }, ct);
    }

    internal Task<object> MaterialInvoice(int id, CancellationToken ct) => With("Oku", null, async (c, context) =>
    {
        // Only a received line (Turu 15) can be opened here; any other id gives a 404.
        var line = (await Rows(c, null, context, Lines + " AND d.ID=@id AND b.Turu=15", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Emanet kalemi bulunamadı.", 404);
        // The invoice is the document the line's header names in FaturaId. It is null when the
        // header has no invoice.
        var invoice = (await Rows(c, null, context, "SELECT f.BelgeId,f.No,f.Tarih,f.Net FROM dbo.Belgeler b JOIN dbo.Belgeler f ON f.BelgeId=b.FaturaId AND f.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.BelgeId=@id", ct, ("@id", line["BelgeId"]))).SingleOrDefault();
        return (object)new { line = AccountingAuditService.Wire(line), invoice = invoice == null ? null : AccountingAuditService.Wire(invoice) };
    }, ct);

    internal Task<object> PrepareDispatch(int[] ids, CancellationToken ct)
    {
        // An empty selection is refused before any right check or connection.
        if (ids == null || ids.Length == 0) throw new ArgumentException("En az bir emanet kalemi seçin.");
        return With("Oku", null, async (c, context) =>
        {
            var lines = new List<object>();
            // Repeated ids are read once.
            foreach (var id in ids.Distinct())
            {
                var line = (await Rows(c, null, context, Lines + " AND d.ID=@id AND b.Turu=15", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Emanet kalemi bulunamadı: " + id, 404);
                // SaveDispatch compares this version with the line it rereads, so a line changed
                // after this call is refused.
                lines.Add(new { line = AccountingAuditService.Wire(line), version = MerchStore.Version(line) });
            }
            // The scope returned here is the one SaveDispatch later passes to the write check.
            return (object)new { scope = access.Scope, lines };
        }, ct);
    }

    internal Task<object> DispatchSerials(int id, CancellationToken ct) => With("Oku", null, async (c, context) =>
        (object)new { rows = AccountingAuditService.Wire(await Rows(c, null, context, "SELECT * FROM dbo.SeriNumaralari WHERE SirketKodu=@company AND BelgeDetayId=@id ORDER BY ID", ct, ("@id", id))) }, ct);

    /// <summary>
    /// Reports whether a sent dispatch (Turu 16) with this number already exists in the given year.
    /// The number is trimmed the same way SaveDispatch trims it before inserting.
    /// </summary>
    internal Task<object> DispatchNumber(string number, int year, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(number)) throw new ArgumentException("Belge numarası girin.");
        return With("Oku", null, async (c, context) =>
            (object)new { used = (await Rows(c, null, context, "SELECT TOP(1) BelgeId FROM dbo.Belgeler WHERE SirketKodu=@company AND Turu=16 AND No=@no AND YEAR(Tarih)=@year", ct, ("@no", number.Trim()), ("@year", year))).Count > 0 }, ct);
    }

    /// <summary>One sent consignment dispatch (Turu 16, EmanetSevki) for lines of one customer.</summary>
    internal Task<object> SaveDispatch(ConsignmentDispatchInput input, CancellationToken ct)
    {
        // These input checks run before any right check or connection, so a bad save never opens a
        // transaction.
        if (input.Lines == null || input.Lines.Length == 0) throw new ArgumentException("En az bir emanet kalemi seçin.");
        if (input.Lines.Any(l => l.Quantity <= 0)) throw new ArgumentException("Sevk miktarı sıfırdan büyük olmalıdır.");
        if (string.IsNullOrWhiteSpace(input.Number)) throw new ArgumentException("Belge numarası girin.");
        // The add right is checked against the scope the screen got from PrepareDispatch.
        return With("Ekle", input.Scope, async (c, context) =>
        {
            // Serializable, so the Kalan read for each source line cannot change before the
            // shipment lines are inserted.
            using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var sources = new List<Dictionary<string, object?>>();
            foreach (var l in input.Lines)
            {
                // Each source line is reread inside the transaction, and sources keeps the same
                // order as input.Lines.
                var line = (await Rows(c, tx, context, Lines + " AND d.ID=@id AND b.Turu=15", ct, ("@id", l.Id))).SingleOrDefault() ?? throw new CardRuleException("Emanet kalemi bulunamadı: " + l.Id, 404);
                if (MerchStore.Version(line) != l.Version) throw new CardRuleException("Emanet kalemi değişti. Listeyi yenileyin.", 409);
                // Kalan is the quantity still outstanding. For example, with Kalan 5 a quantity of
                // 6 gives a 409, while 2 passes and leaves Kalan 3 once the save commits.
                if (l.Quantity > Convert.ToDecimal(line["Kalan"] ?? 0m)) throw new CardRuleException("Sevk miktarı kalan emanet miktarını aşıyor. Kalem: " + l.Id, 409);
                sources.Add(line);
            }
            // One dispatch header carries one CariId, so lines from two customers are refused.
            if (sources.Select(s => MerchStore.Int(s, "CariId")).Distinct().Count() != 1) throw new ArgumentException("Kalemler tek bir cariye ait olmalıdır.");
            // EmanetSevki=1 marks the header as a consignment dispatch. OUTPUT returns the new
            // BelgeId within the same transaction.
            var header = await Rows(c, tx, context, "INSERT INTO dbo.Belgeler(SirketKodu,Turu,No,Tarih,CariId,EmanetSevki,TasiyiciId,SoforId) OUTPUT INSERTED.BelgeId VALUES(@company,16,@no,@date,@customer,1,@carrier,@driver)", ct,
                ("@no", input.Number.Trim()), ("@date", input.WarningDate), ("@customer", MerchStore.Int(sources[0], "CariId")), ("@carrier", input.CarrierId), ("@driver", input.DriverId));
            var id = MerchStore.Int(header.Single(), "BelgeId");
            // Index i pairs each input line with the source read for it in the loop above.
            for (var i = 0; i < input.Lines.Length; i++)
                await Rows(c, tx, context, "INSERT INTO dbo.BelgeDetaylari(SirketKodu,BelgeId,MalzemeId,Miktar,EmanetSevkId,LotHareketId) VALUES(@company,@doc,@material,@quantity,@source,@lot)", ct,
                    ("@doc", id), ("@material", MerchStore.Int(sources[i], "MalzemeId")), ("@quantity", input.Lines[i].Quantity), ("@source", input.Lines[i].Id), ("@lot", sources[i].GetValueOrDefault("LotHareketId")));
            // When any step throws, this commit is skipped, and disposing the transaction undoes
            // the header and every line.
            await tx.CommitAsync(ct);
            return (object)new { id };
        }, ct);
    }

    /// <summary>
    /// Consignment money is the company's bank movements whose EmaneteAlindi flag is set; a null
    /// flag counts as not set.
    /// </summary>
    const string MoneySql = "SELECT * FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND ISNULL(EmaneteAlindi,0)=1";

    /// <summary>
    /// With unapproved set, only movements whose Onaylandi is 0 or null are listed.
    /// </summary>
    internal async Task<object> Money(bool unapproved, CancellationToken ct)
    {
        if (access.Demo) { await access.Demand(Code, "Oku", ct); return new { scope = access.Scope, rows = Array.Empty<object>() }; }
        return await With("Oku", null, async (c, context) =>
            (object)new { scope = access.Scope, rows = AccountingAuditService.Wire(await Rows(c, null, context, MoneySql + " AND (@unapproved=0 OR ISNULL(Onaylandi,0)=0) ORDER BY Tarih,ID", ct, ("@unapproved", unapproved))) }, ct);
    }

    /// <summary>
    /// No EmaneteAlindi filter here, so a movement stays openable after Save clears its flag.
    /// </summary>
    internal Task<object> Open(int id, CancellationToken ct) => With("Oku", null, async (c, context) =>
    {
        var row = (await Rows(c, null, context, "SELECT * FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND ID=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Banka hareketi bulunamadı.", 404);
        // The version returned here is the one Save checks.
        return (object)new { row = AccountingAuditService.Wire(row), version = MerchStore.Version(row) };
    }, ct);

    /// <summary>Approved movements stay as they are; the note goes to Aciklama (guessed column).</summary>
    internal Task<object> Save(ConsignmentMoneySave input, CancellationToken ct) => With("Duzenle", input.Scope, async (c, context) =>
    {
        // UPDLOCK and HOLDLOCK keep the row locked until commit, so no other save can slip in
        // between the version check and the update.
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = (await Rows(c, tx, context, "SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", ct, ("@id", input.Id))).SingleOrDefault() ?? throw new CardRuleException("Banka hareketi bulunamadı.", 404);
        if (MerchStore.Version(row) != input.Version) throw new CardRuleException("Kayıt değişti. Yeniden açın.", 409);
        // Only an Onaylandi value of true blocks the edit; null or false lets it through.
        if (row.GetValueOrDefault("Onaylandi") is true) throw new CardRuleException("Onaylı hareket değiştirilemez.", 409);
        // A null note keeps the existing Aciklama. Clearing Received drops the movement from Money
        // and from Command.
        await Rows(c, tx, context, "UPDATE dbo.BankaHareketleri SET EmaneteAlindi=@received,Aciklama=ISNULL(@note,Aciklama) WHERE SirketKodu=@company AND ID=@id", ct, ("@received", input.Received), ("@note", input.Note), ("@id", input.Id));
        await tx.CommitAsync(ct);
        return (object)new { id = input.Id };
    }, ct);

    internal Task<object> Command(ConsignmentCommand input, CancellationToken ct)
    {
        // Any command other than approve or unapprove is a 400, raised before any right check.
        bool approve = input.Command switch { "approve" => true, "unapprove" => false, _ => throw new ArgumentException("Emanet komutu geçersiz.") };
        if (input.Ids == null || input.Ids.Length == 0) throw new ArgumentException("En az bir hareket seçin.");
        return With("Duzenle", input.Scope, async (c, context) =>
        {
            using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            // Each distinct id must update exactly one flagged movement of the company. One miss
            // throws a 404, and the uncommitted transaction then undoes all the earlier updates.
            foreach (var id in input.Ids.Distinct())
                if ((await Rows(c, tx, context, "UPDATE dbo.BankaHareketleri SET Onaylandi=@approve OUTPUT INSERTED.ID WHERE SirketKodu=@company AND ID=@id AND ISNULL(EmaneteAlindi,0)=1", ct, ("@approve", approve), ("@id", id))).Count != 1)
                    throw new CardRuleException("Emanet hareketi bulunamadı: " + id, 404);
            await tx.CommitAsync(ct);
            // The count is of distinct ids, which matches the rows actually updated.
            return (object)new { count = input.Ids.Distinct().Count() };
        }, ct);
    }
}
