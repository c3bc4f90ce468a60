/*
 * Loads an order's header, lines and attached files inside a caller's transaction, refusing any
 * order outside the user's company, kind, departments or authority codes. It also writes whole
 * orders back under optimistic version checks. Queries go through Rows with the shared connection
 * and timeout, and the N and S helpers turn loose column values into decimals and strings.
 * LoadGraph is the common entry: Current adds a version comparison for saves, ConversionGraph adds
 * open quantities that CompleteConversion then books as realised, and Save rewrites header, lines,
 * files and realisation status. The mobile flag and the constructor's verify, amounts and imported
 * values are the state shared across calls.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads and writes orders (dbo.Siparisler, lines dbo.SiparisDetaylari, files dbo.SiparisDokuman)
/// under one user's write context. Every read checks the order belongs to the company, is of the
/// kind asked and lies within the user's departments and authority codes; anything else reads as
/// access denied. verify runs before each commit; amounts, when given, replaces the standard
/// calculation (imports); imported marks writes of an order import.
/// </summary>
internal sealed partial class OrderSaveStore(SqlConnection connection, OrderWriteContext context, int timeout, Action verify,
    Func<OrderDraft, OrderAmounts>? amounts = null, bool imported = false)
{
    /// <summary>
    /// Set only through MobileWorkflow; while true, ReadHeader, and with it every load in this
    /// class, refuses an order whose MobilSiparis column is not true.
    /// </summary>
    bool mobile;

    /// <summary>
    /// Header columns the editor may write; the totals, the status and the realisation are the
    /// store's own.
    /// </summary>
    static readonly string[] HeaderColumns =
    [
        "No", "Tarih", "CariId", "BolumKodu", "AmbarId", "PlasiyerId", "IstenilenTeslimTarihi", "Aciklama", "GizliAciklama",
        "BelgeNo", "Ozelkod", "YetkiKodu", "CariSubeId", "GizliBelge", "DisTicaret", "IhracatId", "IthalatId", "Vade"
    ];

    /// <summary>
    /// Every statement of this class goes through here with the constructor's timeout, including
    /// UPDATE and DELETE statements, each of which ends with a SELECT of its id.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, t, sql, timeout, ct, args);

    /// <summary>
    /// Missing keys and DBNull both read as 0, so a NULL GerceklesenMiktar counts as nothing
    /// realised; any other value is converted with the invariant culture, and ids are read through
    /// here and cast to int.
    /// </summary>
    static decimal N(Dictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;

    /// <summary>
    /// A missing key, null or DBNull all become an empty string, which the access checks treat as
    /// no department or code set.
    /// </summary>
    static string S(Dictionary<string, object?> row, string key) =>
        Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Save compares a line's MaterialVersion with this value of the card it reads under HOLDLOCK.
    /// </summary>
    internal static string MaterialVersion(Dictionary<string, object?> card) => CardRecordValues.Version(card);

    /// <summary>
    /// Only header and lines feed the version, so a change to attached files alone does not make
    /// Current report a conflict.
    /// </summary>
    internal string Version(OrderGraph graph) => AccountingVoucherStore.Version(new { graph.Header, graph.Lines });

    /// <summary>With mobile approval, only orders sent from the mobile field app are opened.</summary>
    internal void MobileWorkflow(bool enabled) => mobile = enabled;

    /// <summary>
    /// The order header, share-locked until the transaction ends. An order of another company or
    /// kind, or outside the user's departments or authority codes, reads as access denied.
    /// </summary>
    internal async Task<Dictionary<string, object?>> ReadHeader(SqlTransaction t, string kind, int id, CancellationToken ct)
    {
        var mode = OrderDocumentTypes.Get(kind);
        // An id of zero or below has no saved header to read.
        if (id <= 0) throw new ArgumentException("Sipariş seçin.");
        // HOLDLOCK keeps the share lock until the transaction ends; when no row matches id,
        // company and type, SingleOrDefault yields null and that becomes access denied, so a
        // missing order and a foreign one look the same.
        var header = (await Rows(t, "SELECT * FROM dbo.Siparisler WITH(HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company AND Turu=@type", ct,
            ("@id", id), ("@company", context.Company), ("@type", mode.Type))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var access = context.Access;
        // An empty BolumKodu or YetkiKodu restricts nothing; a non-empty one must be in the user's
        // set. Example: BolumKodu "A" with departments {"B"} is refused unless access is
        // Unrestricted.
        if (!access.Unrestricted && ((S(header, "BolumKodu") != "" && !access.Departments.Contains(S(header, "BolumKodu"))) ||
            (S(header, "YetkiKodu") != "" && !access.Codes.Contains(S(header, "YetkiKodu")))))
            throw new ErpAccessDeniedException();
        // Applies even to unrestricted users; a null or false MobilSiparis is refused.
        if (mobile && header.GetValueOrDefault("MobilSiparis") is not true) throw new ErpAccessDeniedException();
        return header;
    }

    internal async Task<OrderGraph> LoadGraph(SqlTransaction t, string kind, int id, CancellationToken ct)
    {
        // The header is read first so its access checks refuse the order before any line or file
        // is loaded.
        var header = await ReadHeader(t, kind, id, ct);
        // Lines come in ID order, and ConversionGraph keeps that order, which CompleteConversion's
        // batch matching relies on.
        var lines = await Rows(t, "SELECT * FROM dbo.SiparisDetaylari WITH(HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company ORDER BY ID", ct,
            ("@id", id), ("@company", context.Company));
        // Files are matched on BelgeId alone; the header read above has already tied this id to
        // the company.
        var documents = await Rows(t, "SELECT Id,BelgeId,DosyaAdi,Aciklama FROM dbo.SiparisDokuman WITH(HOLDLOCK) WHERE BelgeId=@id ORDER BY Id", ct,
            ("@id", id));
        return new(header, lines, documents);
    }

    async Task<OrderGraph> Current(SqlTransaction t, string kind, int id, string version, CancellationToken ct)
    {
        var graph = await LoadGraph(t, kind, id, ct);
        // A fresh locked load whose version differs from the one the client opened means another
        // session changed the order, so the save stops with 409 instead of overwriting it.
        if (Version(graph) != version) throw new CardRuleException("Sipariş başka bir oturumda değişti. Yeniden açın.", 409);
        return graph;
    }

    /// <summary>
    /// Either realised quantity being non-zero is enough: GerceklesenMiktar 0 with
    /// GerceklesenAnaMiktar 2.5 still counts as realised.
    /// </summary>
    static bool Realised(Dictionary<string, object?> line) => N(line, "GerceklesenMiktar") != 0m || N(line, "GerceklesenAnaMiktar") != 0m;

    /// <summary>
    /// Why a saved order's money fields may not change: a line already dispatched or invoiced, or
    /// an invoice line linked to it. Null when nothing restricts.
    /// </summary>
    internal async Task<string?> EditRestriction(SqlTransaction t, OrderGraph graph, CancellationToken ct)
    {
        // Checked on the loaded lines first, so no query runs when a line is already realised.
        if (graph.Lines.Any(Realised)) return "Sevk veya fatura edilmiş kalemleri olan siparişin mali alanları değiştirilemez.";
        // BelgeDetaylari.SiparisId holds an order line ID, the link CompleteConversion writes;
        // TOP(1) suffices since only existence matters.
        var linked = await Rows(t, "SELECT TOP(1) b.BelgeId FROM dbo.BelgeDetaylari b JOIN dbo.SiparisDetaylari d ON d.ID=b.SiparisId " +
            "WHERE d.SiparisId=@id AND d.SirketKodu=@company AND b.SirketKodu=@company", ct, ("@id", N(graph.Header, "SiparisId")), ("@company", context.Company));
        return linked.Count > 0 ? "Faturaya bağlı siparişin mali alanları değiştirilemez." : null;
    }

    /// <summary>
    /// A copy needs every material still active and usable on orders; an edit (unless realised
    /// lines are allowed) needs no restriction.
    /// </summary>
    internal async Task ValidateEditable(SqlTransaction t, OrderGraph graph, bool copy, CancellationToken ct, bool allowRealised)
    {
        // A copy skips the edit restriction entirely and only checks the materials.
        if (copy)
        {
            // A NULL Turu is read as 0, so only Aktif=0 or a Turu of exactly 5 marks a material
            // here.
            var passive = await Rows(t, "SELECT Kodu FROM dbo.Malzemeler WHERE SirketKodu=@company AND (Aktif=0 OR ISNULL(Turu,0)=5) AND MalzemeId IN " +
                "(SELECT MalzemeId FROM dbo.SiparisDetaylari WHERE SiparisId=@id AND SirketKodu=@company)", ct,
                ("@company", context.Company), ("@id", N(graph.Header, "SiparisId")));
            // Every offending material code is listed in the message, comma separated.
            if (passive.Count > 0)
                throw new CardRuleException("Pasif veya siparişte kullanılamayan malzeme içeren sipariş kopyalanamaz: " + string.Join(", ", passive.Select(r => S(r, "Kodu"))));
            return;
        }
        // allowRealised bypasses both the realised-line and the invoice-link check.
        if (!allowRealised && await EditRestriction(t, graph, ct) is { } restriction) throw new CardRuleException(restriction, 409);
    }

    internal async Task<OrderLoadingReference[]> LoadingOrders(SqlTransaction t, OrderGraph graph, CancellationToken ct)
    {
        // Only BelgeTuru 2 and 3 rows of the company are taken, one per loading order link, in
        // loading order id order.
        var rows = await Rows(t, "SELECT e.Id,e.[No],e.Tarih,b.Yuklendi FROM dbo.YuklemeemirBelgeleri b JOIN dbo.YuklemeEmirleri e ON e.Id=b.YuklemeemirId AND e.SirketKodu=b.SirketKodu " +
            "WHERE b.BelgeId=@id AND b.BelgeTuru IN(2,3) AND b.SirketKodu=@company ORDER BY e.Id", ct, ("@id", N(graph.Header, "SiparisId")), ("@company", context.Company));
        // Tarih becomes null when it is DBNull or not a DateTime, and Yuklendi counts only when it
        // is exactly true.
        return rows.Select(r => new OrderLoadingReference((int)N(r, "Id"), S(r, "No"), r.GetValueOrDefault("Tarih") as DateTime?, r.GetValueOrDefault("Yuklendi") is true)).ToArray();
    }

    /// <summary>The lines a skipInactive conversion left out, by material code (or line id).</summary>
    internal static IReadOnlyList<string> SkippedInactive(OrderGraph graph) => graph.Lines
        .Where(line => !(N(line, "WebAvailableQuantity") > 0m && N(line, "WebAvailableMain") > 0m && line.GetValueOrDefault("KalemSevkIptal") is not true))
        .Select(line => S(line, "Kodu") is { Length: > 0 } code ? code : S(line, "ID")).ToArray();

    /// <summary>
    /// The order as a conversion reads it: approved when approval is needed, with each line's
    /// quantity still to dispatch (WebAvailableQuantity, WebAvailableMain). Lines cancelled for
    /// dispatch have none; with skipInactive so have lines of passive materials, which otherwise
    /// stop the conversion. A batch needs something left to convert.
    /// </summary>
    internal async Task<OrderGraph> ConversionGraph(SqlTransaction t, string? kind, int id, string target, CancellationToken ct,
        bool batch = false, int loadingOrderId = 0, bool skipInactive = false)
    {
        // The return value is not used here; CompleteConversion calls it again to choose the
        // document column.
        OrderConversionRules.Dispatch(target);
        var graph = await LoadGraph(t, kind!, id, ct);
        // Only an order with OnayGerekli true must have Onaylandi exactly true; any other order
        // passes this check.
        if (graph.Header.GetValueOrDefault("OnayGerekli") is true && graph.Header.GetValueOrDefault("Onaylandi") is not true)
            throw new CardRuleException("Onaylanmamış sipariş dönüştürülemez.", 409);
        // Only Durumu 0 passes; a NULL Durumu reads as 0 and passes too.
        if (N(graph.Header, "Durumu") != 0m) throw new CardRuleException("Kapalı veya iptal edilmiş sipariş dönüştürülemez.", 409);
        // All the order's material cards are read at once under HOLDLOCK and keyed by MalzemeId,
        // so Aktif stays stable until the conversion ends.
        var cards = (await Rows(t, "SELECT MalzemeId,Kodu,Aktif FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId IN " +
            "(SELECT MalzemeId FROM dbo.SiparisDetaylari WHERE SiparisId=@id AND SirketKodu=@company)", ct, ("@company", context.Company), ("@id", id)))
            .ToDictionary(r => (int)N(r, "MalzemeId"));
        var lines = new List<Dictionary<string, object?>>();
        foreach (var original in graph.Lines)
        {
            // A line whose material has no card gets an empty Kodu and is not treated as passive.
            var card = cards.GetValueOrDefault((int)N(original, "MalzemeId"));
            // Only an Aktif of exactly false marks the material passive; NULL does not.
            var passive = card?.GetValueOrDefault("Aktif") is false;
            // A dispatch-cancelled line, or a passive one when skipInactive is set, gets zero open
            // quantity.
            var open = original.GetValueOrDefault("KalemSevkIptal") is not true && !(skipInactive && passive);
            // Example: Miktar 10 with GerceklesenMiktar 4 gives WebAvailableQuantity 6; with 12
            // realised, Math.Max clamps it to 0.
            var line = new Dictionary<string, object?>(original, StringComparer.OrdinalIgnoreCase)
            {
                ["Kodu"] = card is null ? "" : S(card, "Kodu"),
                ["WebAvailableQuantity"] = open ? Math.Max(0m, N(original, "Miktar") - N(original, "GerceklesenMiktar")) : 0m,
                ["WebAvailableMain"] = open ? Math.Max(0m, N(original, "AnaMiktari") - N(original, "GerceklesenAnaMiktar")) : 0m
            };
            // A passive line stops the conversion only when something of it is still open; a fully
            // realised passive line passes.
            if (passive && !skipInactive && N(line, "WebAvailableQuantity") > 0m)
                throw new CardRuleException("Kullanım dışı malzemeli kalem var: " + S(line, "Kodu") + ". Kullanım dışıları atlayarak aktarın.", 409);
            lines.Add(line);
        }
        // Only batch or loading-order conversions need something open; with skipInactive an order
        // with nothing open is still returned.
        if ((batch || loadingOrderId > 0) && !skipInactive && !lines.Any(l => N(l, "WebAvailableQuantity") > 0m))
            throw new CardRuleException("Siparişte aktarılacak kalan miktar yok.", 409);
        // Header and files are kept; only the lines are replaced by the annotated copies.
        return graph with { Lines = lines };
    }

    /// <summary>
    /// Books the converted document's lines against the order lines they name: each takes at
    /// most what is still open; the header's realisation becomes 2 (all), 1 (some) or 0.
    /// </summary>
    internal async Task CompleteConversion(SqlTransaction t, OrderGraph graph, OrderConversionInput request, int created, CancellationToken ct)
    {
        var orderId = (int)N(graph.Header, "SiparisId");
        // The graph must come from ConversionGraph: with a plain LoadGraph graph
        // WebAvailableQuantity reads as 0 and every booking below fails.
        var open = graph.Lines.ToDictionary(l => (int)N(l, "ID"));
        var document = request.Document.Lines;
        // A draft whose lines name no order line (a batch draft) takes the open lines in order:
        // the n-th document line books against the n-th open order line of the same material.
        if (document.All(l => l.OrderSource is null))
        {
            // Candidates keep the ID order and leave out lines with nothing open.
            var candidates = graph.Lines.Where(l => N(l, "WebAvailableQuantity") > 0m).ToArray();
            // Example: document materials 7, 9 against open lines of 7, 9, 12 take the first two;
            // 9, 7 fails. More document lines than candidates fail before any index is read.
            if (document.Length > candidates.Length || document.Where((l, i) => l.MaterialId != (int)N(candidates[i], "MalzemeId")).Any())
                throw new ArgumentException("Dönüşüm kalemleri siparişin açık kalemleriyle eşleşmiyor.");
            document = document.Select((l, i) => l with { OrderSource = new InvoiceOrderSource(orderId, (int)N(candidates[i], "ID")) }).ToArray();
            // The dispatch result picks IrsaliyeId or BelgeId as the column tying lines to the
            // created document.
            var dispatch = OrderConversionRules.Dispatch(request.Source.Target);
            // The created document's lines are read in ID order and paired by position with the
            // draft lines.
            var createdLines = await Rows(t, $"SELECT ID FROM dbo.BelgeDetaylari WHERE {(dispatch ? "IrsaliyeId" : "BelgeId")}=@id AND SirketKodu=@company ORDER BY ID", ct,
                ("@id", created), ("@company", context.Company));
            // Only as many pairs as both lists hold are written; each created line's SiparisId
            // gets the matched order line ID.
            for (var i = 0; i < Math.Min(createdLines.Count, document.Length); i++)
                await Rows(t, "UPDATE dbo.BelgeDetaylari SET SiparisId=@line WHERE ID=@id; SELECT @id Id", ct,
                    ("@line", document[i].OrderSource!.OrderLineId), ("@id", createdLines[i]["ID"]));
        }
        var sourced = document.Where(l => l.OrderSource is not null).ToArray();
        // Refused when no document was created, no line names a source, or any source names
        // another order or a line not in the loaded graph.
        if (created <= 0 || sourced.Length == 0 || sourced.Any(l => l.OrderSource!.OrderId != orderId || !open.ContainsKey(l.OrderSource.OrderLineId)))
            throw new ArgumentException("Dönüşüm kalemleri siparişin kalemlerine bağlı olmalıdır.");
        // Several document lines pointing at one order line are summed and checked together.
        foreach (var group in sourced.GroupBy(l => l.OrderSource!.OrderLineId))
        {
            var line = open[group.Key];
            var quantity = group.Sum(l => l.Quantity);
            // The main quantity uses the unit factor, 1 when absent: 3 at factor 12 adds 36 to
            // GerceklesenAnaMiktar.
            var main = group.Sum(l => l.Quantity * (l.UnitFactor ?? 1m));
            // Example: open 6 with document lines of 4 and 3 sums to 7 and fails; a sum of zero or
            // less fails too.
            if (quantity <= 0m || quantity > N(line, "WebAvailableQuantity"))
                throw new CardRuleException("Dönüşüm miktarı siparişin kalan miktarını aşıyor.", 409);
            // ISNULL makes a NULL realised quantity start from 0.
            await Rows(t, "UPDATE dbo.SiparisDetaylari SET GerceklesenMiktar=ISNULL(GerceklesenMiktar,0)+@quantity,GerceklesenAnaMiktar=ISNULL(GerceklesenAnaMiktar,0)+@main " +
                "WHERE ID=@line AND SiparisId=@order AND SirketKodu=@company; SELECT @line Id", ct,
                ("@quantity", quantity), ("@main", main), ("@line", group.Key), ("@order", orderId), ("@company", context.Company));
        }
        // Runs after every line update so the status reflects the final quantities; verify is the
        // last step.
        await Realisation(t, orderId, ct);
        verify();
    }

    async Task Realisation(SqlTransaction t, int orderId, CancellationToken ct) =>
        await Rows(t, "UPDATE h SET GerceklesmeDurumu=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.SiparisDetaylari d WHERE d.SiparisId=h.SiparisId AND ISNULL(d.GerceklesenMiktar,0)<d.Miktar AND ISNULL(d.KalemSevkIptal,0)=0) THEN 2 " +
            "WHEN EXISTS(SELECT 1 FROM dbo.SiparisDetaylari d WHERE d.SiparisId=h.SiparisId AND ISNULL(d.GerceklesenMiktar,0)<>0) THEN 1 ELSE 0 END " +
            "FROM dbo.Siparisler h WHERE h.SiparisId=@id AND h.SirketKodu=@company; SELECT @id Id", ct, ("@id", orderId), ("@company", context.Company));

    /// <summary>The order's lines of one material, for the material's order movements.</summary>
    internal async Task<OrderGraph> MaterialMovements(SqlTransaction t, string kind, int id, int material, CancellationToken ct)
    {
        // Loading the full graph applies the header access checks before the lines are narrowed to
        // one material.
        var graph = await LoadGraph(t, kind, id, ct);
        return graph with { Lines = graph.Lines.Where(l => (int)N(l, "MalzemeId") == material).ToList() };
    }

    /// <summary>The order's lines as movements of its customer; an order of another customer reads as access denied.</summary>
    internal async Task<List<Dictionary<string, object?>>> CustomerMovements(SqlTransaction t, string kind, int id, int customer, CancellationToken ct)
    {
        var graph = await LoadGraph(t, kind, id, ct);
        // The header's CariId must equal the customer asked for, so lines of another customer's
        // order are never returned.
        if ((int)N(graph.Header, "CariId") != customer) throw new ErpAccessDeniedException();
        // The added keys overwrite any line column of the same name, so each row's Tarih and No
        // are the header's.
        return graph.Lines.Select(line => new Dictionary<string, object?>(line, StringComparer.Ordinal)
        {
            ["No"] = graph.Header.GetValueOrDefault("No"), ["Tarih"] = graph.Header.GetValueOrDefault("Tarih"), ["kind"] = kind,
            ["BelgeDurumu"] = graph.Header.GetValueOrDefault("Durumu"),
            ["RezerveDurumu"] = OrderReservationStatus.Display(line.GetValueOrDefault("RezerveEdilsin") as bool?)
        }).ToList();
    }

    /// <summary>
    /// An ISO-style text with a dash at index 4 and at least ten characters becomes a DateTime,
    /// other strings stay text, numbers become decimal, and objects or arrays are refused.
    /// </summary>
    static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String when value.TryGetDateTime(out var date) && value.GetString()!.Length >= 10 && value.GetString()![4] == '-' => date,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => throw new ArgumentException("Sipariş başlık alanı geçersiz.")
    };

    /// <summary>
    /// Saves the order in one serializable transaction (or the caller's): the customer and every
    /// material must be in the user's scope, each line's material card unchanged since it was
    /// read (MaterialVersion), and a saved order unchanged since it was opened; realised lines
    /// keep their material and never drop below what was realised. recheck runs after the writes
    /// and before the commit; linkedSave lets the caller write its own rows in the same
    /// transaction.
    /// </summary>
    internal async Task<OrderSaveReceipt> Save(OrderSaveInput input, CancellationToken ct, Func<Task> recheck,
        SqlTransaction? shared = null, Func<SqlTransaction, int, Task>? linkedSave = null)
    {
        // The resolved type code goes to the header, every line and the numbering scope.
        var mode = OrderDocumentTypes.Get(input.Kind);
        // Rejects a negative id, a missing header or lines, none or more than 15000 lines, and a
        // positive line id given twice; new lines with id 0 may repeat.
        if (input.Id < 0 || input.Header is null || input.Lines is null || input.Lines.Length is 0 or > 15000 ||
            input.Lines.Where(l => l.Id > 0).GroupBy(l => l.Id).Any(g => g.Count() > 1))
            throw new ArgumentException("Sipariş başlığı veya kalemleri geçersiz.");
        // Only the editable columns are taken; the rest of a header read with Existing is ignored.
        var header = input.Header.Where(p => HeaderColumns.Contains(p.Key)).ToDictionary(p => p.Key, p => Value(p.Value));
        // The date must arrive as a DateTime with a year from 1900 to 9998; a missing CariId
        // counts as 0 and passes, a negative one fails.
        if (header.GetValueOrDefault("Tarih") is not DateTime date || date.Year is < 1900 or >= 9999 || Convert.ToInt32(header.GetValueOrDefault("CariId") ?? 0m) < 0)
            throw new ArgumentException("Sipariş tarihi veya carisi geçersiz.");
        var draft = new OrderDraft(input.Kind, input.Id, input.Lines, input.Currency, input.VatIncluded);
        // Totals are computed before the transaction opens; the loop below reads totals.Lines[i]
        // for input.Lines[i], so the amounts delegate must keep that order.
        var totals = amounts?.Invoke(draft) ?? OrderCalculations.Calculate(draft);
        // A shared transaction is used as it is and never committed or disposed here; otherwise
        // this call opens and owns a serializable one.
        var t = shared ?? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            Dictionary<int, Dictionary<string, object?>> old = new();
            List<Dictionary<string, object?>> documents = [];
            if (input.Id > 0)
            {
                // For an existing order the version must match what the client opened, checked
                // before anything is written.
                var graph = await Current(t, input.Kind, input.Id, input.Version, ct);
                old = graph.Lines.ToDictionary(l => (int)N(l, "ID"));
                documents = graph.Documents;
                // A positive line id not among this order's lines reads as access denied, so lines
                // of other orders cannot be written through this one.
                if (input.Lines.Any(l => l.Id > 0 && !old.ContainsKey(l.Id))) throw new ErpAccessDeniedException();
                // With 4 realised, quantity 3 fails and 4 passes; the material of a realised line
                // may not change.
                foreach (var line in input.Lines.Where(l => l.Id > 0 && Realised(old[l.Id])))
                    if (line.MaterialId != (int)N(old[line.Id], "MalzemeId") || line.Quantity < N(old[line.Id], "GerceklesenMiktar"))
                        throw new CardRuleException("Gerçekleşmiş kalemin malzemesi değiştirilemez ve miktarı gerçekleşenin altına inemez.", 409);
                // A realised line missing from the input would be deleted below, so the save is
                // refused here.
                if (old.Values.Any(l => Realised(l) && !input.Lines.Any(x => x.Id == (int)N(l, "ID"))))
                    throw new CardRuleException("Gerçekleşmiş kalem silinemez.", 409);
            }
            // A customer of 0 skips the customer card check entirely.
            var customer = Convert.ToInt32(header.GetValueOrDefault("CariId") ?? 0m);
            if (customer > 0)
            {
                var card = (await Rows(t, "SELECT CariId,BolumKodu,YetkiKodu,Turu,Aktif FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct,
                    ("@id", customer), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // An Aktif of exactly false refuses the customer even for unrestricted users;
                // otherwise the department and code checks of ReadHeader apply, plus HiddenTypes
                // on the card's Turu.
                if (card.GetValueOrDefault("Aktif") is false || (!context.Access.Unrestricted && ((S(card, "BolumKodu") != "" && !context.Access.Departments.Contains(S(card, "BolumKodu"))) ||
                    (S(card, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(card, "YetkiKodu"))) || context.Access.HiddenTypes.Contains((short)N(card, "Turu")))))
                    throw new ErpAccessDeniedException();
            }
            // Each distinct material is read and scoped once but compared against every line that
            // uses it.
            foreach (var materialId in input.Lines.Select(l => l.MaterialId).Distinct())
            {
                var card = (await Rows(t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct,
                    ("@id", materialId), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                if (!MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(card, "YetkiKodu"), S(card, "BolumKodu")))
                    throw new ErpAccessDeniedException();
                // A line without MaterialVersion skips the comparison; one with a different
                // version stops the save.
                if (input.Lines.Any(l => l.MaterialId == materialId && l.MaterialVersion is { } version && version != MaterialVersion(card)))
                    throw new CardRuleException("Malzeme kartı değişti; kalemi yeniden seçin.", 409);
            }
            // The numbering scope uses the header's BolumKodu, empty when absent, and the order
            // type.
            var scope = new ErpNumberScope(context.Company!, context.UserId, Convert.ToString(header.GetValueOrDefault("BolumKodu")) ?? "", 5, mode.Type);
            // Only a new order passes its NumberingMode and true as the last flag; an existing one
            // passes null and false.
            await ErpNumbering.ConsumeSelection(connection, t, scope, input.Id > 0 ? null : input.NumberingMode, input.NumberTemplateId,
                Convert.ToString(header.GetValueOrDefault("No")) ?? "", input.Id == 0, ct);
            // Without a currency the header gets type 1 at rate 1, and lines without their own
            // currency take whichever the header got.
            var currency = input.Currency ?? new InvoiceCurrency(1, 1m);
            // The totals always come from the calculation, never from the client, and the store's
            // own values overwrite any header field of the same name.
            var values = new Dictionary<string, object?>(header)
            {
                ["SirketKodu"] = context.Company, ["Turu"] = mode.Type, ["DovizTuru"] = currency.Type, ["DovizKuru"] = currency.Rate,
                ["KdvDahil"] = input.VatIncluded, ["Brut"] = totals.Gross, ["Isk"] = totals.Discount, ["Net"] = totals.Net, ["Kdv"] = totals.Tax,
                ["Tevkifat"] = totals.Withholding, ["GenelToplam"] = totals.Total, ["DovizGenelToplam"] = totals.ForeignTotal,
                ["DegistirenKullaniciId"] = context.UserId, ["DegistirmeTarihi"] = DateTime.Now
            };
            if (input.Id == 0)
            {
                // Creation fields, the zero status and realisation, and the mobile and import
                // flags are set only on insert, so an update keeps their stored values.
                values["KayitEdenKullaniciId"] = context.UserId; values["KayitTarihi"] = DateTime.Now; values["Durumu"] = 0; values["GerceklesmeDurumu"] = 0;
                values["MobilSiparis"] = false; values["Aktarim"] = imported;
            }
            // Id 0 inserts and yields the new id, a positive id updates that row; the returned id
            // keys every dependent write below.
            var id = await SqlRecordWriter.WriteSourceReceipt(connection, t, "Siparisler", "SiparisId", input.Id, values, timeout, ct);
            var kept = input.Lines.Where(l => l.Id > 0).Select(l => l.Id).ToHashSet();
            // Old lines whose ids are not in the input are deleted, scoped by order and company.
            foreach (var removed in old.Keys.Where(k => !kept.Contains(k)))
                await Rows(t, "DELETE FROM dbo.SiparisDetaylari WHERE ID=@line AND SiparisId=@id AND SirketKodu=@company; SELECT @line Id", ct,
                    ("@line", removed), ("@id", id), ("@company", context.Company));
            for (var i = 0; i < input.Lines.Length; i++)
            {
                var line = input.Lines[i];
                var amount = totals.Lines[i];
                var lineCurrency = line.Currency ?? currency;
                // AnaMiktari is quantity times unit factor, e.g. 5 at factor 12 gives 60; every
                // line takes the header's date.
                var row = new Dictionary<string, object?>
                {
                    ["SiparisId"] = id, ["SirketKodu"] = context.Company, ["Turu"] = mode.Type, ["Tarih"] = date, ["MalzemeId"] = line.MaterialId,
                    ["Brm"] = line.Unit, ["BrmSira"] = line.UnitSequence, ["BrmCarpani"] = line.UnitFactor, ["Miktar"] = line.Quantity,
                    ["AnaMiktari"] = line.Quantity * line.UnitFactor, ["BrmFiyati"] = line.Price, ["KdvOran"] = line.Vat,
                    ["Brut"] = amount.Gross, ["IskTutari"] = amount.Discount, ["Net"] = amount.Net, ["Kdv"] = amount.Tax, ["GenelTutar"] = amount.Total,
                    ["DovizTuru"] = lineCurrency.Type, ["DovizKuru"] = lineCurrency.Rate, ["DovizBirimFiyat"] = amount.ForeignUnitPrice,
                    ["DovizGenelTutar"] = amount.ForeignTotal, ["TevfikatPay"] = line.WithholdingPay, ["TevfikatPayda"] = line.WithholdingDenominator,
                    ["TevkifatKodu"] = line.WithholdingCode, ["Aciklama"] = line.Description, ["DetayAciklama"] = line.DetailDescription,
                    ["ProjeId"] = line.ProjectId, ["OdemeId"] = line.PaymentId, ["MasrafMerkeziId"] = line.CostCenterId
                };
                // Exactly six discount columns Isk1 to Isk6 are written; missing ones become 0 and
                // any beyond six are dropped.
                for (var d = 0; d < 6; d++) row["Isk" + (d + 1)] = d < line.Discounts.Length ? line.Discounts[d] : 0m;
                // Only measurement keys listed in InvoiceLineMeasurements.Fields reach the row;
                // other keys are dropped.
                foreach (var measure in line.Measurements ?? new Dictionary<string, decimal?>())
                    if (InvoiceLineMeasurements.Fields.Contains(measure.Key)) row[measure.Key] = measure.Value;
                // New lines start with nothing realised; existing lines keep their realised
                // quantities because those columns stay out of the row.
                if (line.Id == 0) { row["GerceklesenMiktar"] = 0m; row["GerceklesenAnaMiktar"] = 0m; }
                await SqlRecordWriter.WriteSourceReceipt(connection, t, "SiparisDetaylari", "ID", line.Id, row, timeout, ct);
            }
            // A quote conversion stores the saved order id on the quote.
            if (input.QuoteConversion is { } quote)
                await Rows(t, "UPDATE dbo.Teklifler SET SiparisId=@id WHERE TeklifId=@quote AND SirketKodu=@company; SELECT @id Id", ct,
                    ("@id", id), ("@quote", quote.QuoteId), ("@company", context.Company));
            // Files are saved against the order id with the files loaded before, an empty list for
            // a new order.
            await DocumentAttachmentStore.Save(connection, t, timeout, "SiparisDokuman", id, context.UserId, context.Scope, input.Attachments, documents, ct);
            // Only existing orders recompute realisation, since changed quantities may meet
            // realised ones; a new order keeps the 0 set above.
            if (input.Id > 0) await Realisation(t, id, ct);
            await ErpBusinessLog.Write(connection, t, timeout, context.Company!, context.UserId, context.UserName, 3, 2, id,
                mode.Kind == "sales" ? "Alınan Sipariş" : "Verilen Sipariş", input.Id == 0, ct);
            // linkedSave runs after all of the order's rows are written and receives the order id.
            if (linkedSave != null) await linkedSave(t, id);
            // If recheck or verify throws, an owned transaction is disposed uncommitted and its
            // writes roll back.
            await recheck();
            verify();
            // The order is reloaded inside the transaction so the receipt's number and version
            // match what is committed.
            var saved = await LoadGraph(t, input.Kind, id, ct);
            if (shared == null) await t.CommitAsync(ct);
            return new OrderSaveReceipt(id, S(saved.Header, "No"), Version(saved));
        }
        finally
        {
            // Only an owned transaction is disposed here; a shared one is left to its owner.
            if (shared == null) await t.DisposeAsync();
        }
    }
}
