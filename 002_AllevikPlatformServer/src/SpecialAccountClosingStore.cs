/*
 * Keeps the special open amounts of one customer's debit and credit movements and the link rows
 * that pair them. Graph reads the card, its visible movements and its links under update locks
 * inside a serializable transaction. Open returns them with a version. Execute rebuilds the same
 * graph, compares that version, writes a link and lowers both movements' open amounts in one
 * transaction. ReleaseSource works inside the caller's transaction and gives each removed link's
 * amount back to the movement that stays.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// One customer's related (special) account closing: its open debit and credit movements with the
/// links between them, a new link, and the release of the links of movements about to be deleted.
/// verifySource runs before a write; demand checks the caller's own document inside the closing's
/// transaction.
/// </summary>
internal sealed class SpecialAccountClosingStore(SqlConnection connection, BankContext context, bool canHidden, int timeout,
    Action verifySource, Func<SqlConnection, SqlTransaction, CancellationToken, Task>? demand)
{
    /// <summary>
    /// A missing or null field reads as 0.
    /// </summary>
    static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    static decimal N(Dictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0m);

    Task<List<Dictionary<string, object?>>> Read(SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] values)
        => SqlRowReader.Read(connection, t, sql, timeout, ct, values.Prepend(("@company", context.Company)).ToArray());

    /// <summary>
    /// The card check: a blank authorization code or department is open to everyone, while a filled
    /// one must be in the user's codes or departments.
    /// </summary>
    bool Allowed(Dictionary<string, object?> r) => context.Access.Unrestricted || (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("YetkiKodu"))) || context.Access.Codes.Contains(Convert.ToString(r["YetkiKodu"])!)) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("BolumKodu"))) || context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])!));

    /// <summary>
    /// The movement check: a hidden movement needs canHidden, and a blank department is not waved
    /// through as it is in Allowed.
    /// </summary>
    bool Visible(Dictionary<string, object?> r) => (canHidden || r.GetValueOrDefault("GizliBelge") is not true) && (context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(r.GetValueOrDefault("BolumKodu"))!));

    /// <summary>
    /// The customer's card, its visible movements with a debit or a credit, and its links. The
    /// version covers user, company and all of them, so Execute refuses a stale screen.
    /// </summary>
    internal async Task<object> Open(int customer, CancellationToken ct)
    {
        // Serializable isolation with the update locks makes the three reads one consistent
        // picture; committing straight away releases them.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var (card, movements, links) = await Graph(customer, transaction, ct);
        await transaction.CommitAsync(ct);
        // OzelAcik is added to copies, so the version below is still taken over the rows exactly
        // as Graph returns them and matches what Execute recomputes.
        var open = movements.Select(r => new Dictionary<string, object?>(r) { ["OzelAcik"] = SpecialAccountClosingRules.Open(Special(r), Side(r)) }).ToList();
        // A movement with both a debit and a credit appears in both lists.
        return new { customer = card, debits = open.Where(r => N(r, "Borc") > 0).ToList(), credits = open.Where(r => N(r, "Alacak") > 0).ToList(), links, version = Version(card, movements, links) };
    }

    /// <summary>
    /// Writes one link and lowers both movements' special open amounts by it; returns the link id.
    /// </summary>
    internal async Task<int> Execute(SpecialAccountClosingCommand input, CancellationToken ct)
    {
        // A null Amount passes here and is filled in later; zero or negative is refused.
        if (input.CustomerId < 1 || input.DebitId < 1 || input.CreditId < 1 || input.DebitId == input.CreditId || input.Amount is <= 0)
            throw new ArgumentException("Borç ve alacak hareketini ve pozitif tutarı seçin.");
        verifySource();
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The caller's own document is checked inside this transaction, before the graph is
        // locked.
        if (demand is not null) await demand(connection, transaction, ct);
        var (card, movements, links) = await Graph(input.CustomerId, transaction, ct);
        // Any change to the card, a visible movement or a link since Open, or a different user,
        // company or hidden right, gives a different version.
        if (input.Version != Version(card, movements, links)) throw new CardRuleException("Cari hareketleri veya bağlantıları değişti. Ekranı yeniden açın.", 409);
        // An id that is missing, hidden, out of scope or on the wrong side is refused with the
        // same access error.
        var debit = movements.SingleOrDefault(r => I(r, "ID") == input.DebitId && N(r, "Borc") > 0) ?? throw new ErpAccessDeniedException();
        var credit = movements.SingleOrDefault(r => I(r, "ID") == input.CreditId && N(r, "Alacak") > 0) ?? throw new ErpAccessDeniedException();
        decimal debitOpen = SpecialAccountClosingRules.Open(Special(debit), N(debit, "Borc")), creditOpen = SpecialAccountClosingRules.Open(Special(credit), N(credit, "Alacak"));
        var available = SpecialAccountClosingRules.Allocate(debitOpen, creditOpen);
        // With a null Amount, the whole available amount is closed. For example, with 40
        // available, a request for 50 is refused and a null request closes 40.
        var amount = input.Amount ?? available;
        if (amount <= 0 || amount > available) throw new CardRuleException("Kapatılacak tutar açık tutarı aşıyor.");
        var locks = await Read(transaction, "SELECT * FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(2,-1)", ct);
        // A lock period covers both its start and end dates; a lock on either movement's date
        // stops the closing.
        if (locks.Any(l => new[] { debit, credit }.Any(r => Convert.ToDateTime(l["Baslangic"]) <= Convert.ToDateTime(r["Tarih"]) && Convert.ToDateTime(l["Bitis"]) >= Convert.ToDateTime(r["Tarih"]))))
            throw new CardRuleException("Cari işlem tarihi kilitli; kapatma yapılmadı.", 409);
        await Write(transaction, "CariHareketleri", "ID", input.DebitId, new() { ["AcikTutarOzelHesap"] = debitOpen - amount }, ct);
        await Write(transaction, "CariHareketleri", "ID", input.CreditId, new() { ["AcikTutarOzelHesap"] = creditOpen - amount }, ct);
        // A link takes its department, currency and rate from the credit movement.
        decimal? rate = credit.GetValueOrDefault("DovizKuru") is null ? null : N(credit, "DovizKuru");
        // Id 0 makes Write insert and return the new id; a credit with no rate passes a null rate
        // to ForeignAmount.
        var id = await Write(transaction, "CariOzelHesap", "Id", 0, new() { ["SirketKodu"] = context.Company, ["BolumKodu"] = credit["BolumKodu"], ["CariId"] = input.CustomerId, ["CariHareketBorcId"] = input.DebitId, ["CariHareketAlacakId"] = input.CreditId, ["Tutar"] = amount, ["DovizKuru"] = credit["DovizKuru"], ["DovizTuru"] = credit["DovizTuru"], ["DovizliTutar"] = SpecialAccountClosingRules.ForeignAmount(amount, rate) }, ct);
        await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName, 2, 13, input.CustomerId, $"Özel hesap kapatma · {input.DebitId} / {input.CreditId} · {amount}", true, ct);
        await transaction.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Before movements are deleted inside the caller's transaction: each link touching one of
    /// them is removed and its amount given back to the other movement's special open amount.
    /// </summary>
    internal async Task ReleaseSource(int customer, int[] movements, SqlTransaction transaction, CancellationToken ct)
    {
        var gone = movements.ToHashSet();
        // Links are chosen by customer and by either side being in the deleted set. This query
        // does not filter on company, so the check that follows does.
        var links = await Read(transaction, SqlXmlList.Materialize("@ids") + $"SELECT o.* FROM dbo.CariOzelHesap o WITH(UPDLOCK,HOLDLOCK) WHERE o.CariId=@customer AND EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@ids")} WHERE CONVERT(int,xmlValues.value) IN(o.CariHareketBorcId,o.CariHareketAlacakId)) ORDER BY o.Id", ct, ("@customer", customer), ("@ids", SqlXmlList.Serialize(gone)));
        if (links.Any(l => Convert.ToString(l["SirketKodu"]) != context.Company)) throw new CardRuleException("Kapatma bağlantısının şirket kapsamı uyuşmuyor.", 409);
        foreach (var link in links)
        {
            // Only a side that survives gets the amount back; a link whose two movements are both
            // deleted is just removed.
            foreach (var other in new[] { I(link, "CariHareketBorcId"), I(link, "CariHareketAlacakId") }.Where(id => !gone.Contains(id)))
            {
                var row = (await Read(transaction, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", other))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                if (!Visible(row)) throw new ErpAccessDeniedException();
                // The amount is added to what is still open: with 60 open and a link of 40, the
                // movement ends with 100 open.
                await Write(transaction, "CariHareketleri", "ID", other, new() { ["AcikTutarOzelHesap"] = Special(row) + N(link, "Tutar") }, ct);
            }
            // The link is deleted only after its surviving side has been restored.
            await Read(transaction, "DELETE dbo.CariOzelHesap WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(link, "Id")));
        }
    }

    async Task<(Dictionary<string, object?> Card, List<Dictionary<string, object?>> Movements, List<Dictionary<string, object?>> Links)> Graph(int customer, SqlTransaction transaction, CancellationToken ct)
    {
        // A missing card and a card outside the user's scope give the same access error.
        var card = (await Read(transaction, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customer))).SingleOrDefault();
        if (card is null || !Allowed(card)) throw new ErpAccessDeniedException();
        // Hidden or out-of-department movements are locked by the query but dropped from the
        // graph, so they cannot be linked and do not enter the version.
        var movements = (await Read(transaction, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company AND (Borc>0 OR Alacak>0) ORDER BY Tarih,ID", ct, ("@id", customer))).Where(Visible).ToList();
        var links = await Read(transaction, "SELECT * FROM dbo.CariOzelHesap WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", customer));
        return (card, movements, links);
    }

    /// <summary>A movement never linked still has its whole amount open.</summary>
    static decimal Special(Dictionary<string, object?> r) => r.GetValueOrDefault("AcikTutarOzelHesap") is null ? N(r, "Tutar") : N(r, "AcikTutarOzelHesap");

    static decimal Side(Dictionary<string, object?> r) => N(r, "Borc") > 0 ? N(r, "Borc") : N(r, "Alacak");

    string Version(object card, object movements, object links) => CashCardStore.Version(new { context.Company, context.CompanyId, context.UserId, hidden = canHidden, card, movements, links });

    async Task<int> Write(SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // The schema is read on every write. Decimals are adjusted to it, and the values are
        // checked, as new when id is 0, before writing.
        var schema = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
        foreach (var f in values.Keys.ToArray()) if (values[f] is decimal d) values[f] = SqlRecordSchema.ComputedDecimal(schema, f, d);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, t, table, key, id, values, timeout, ct);
    }
}
