using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The bank side of a cheque/note operation receipt: the local amount, the amount in the
/// account's currency, its rate and the currency.
/// </summary>
internal sealed record ChequeBankPosting(decimal LocalAmount, decimal Amount, decimal Rate, int CurrencyId);

/// <summary>
/// Cheque and note operation receipts (işlem bordroları, CekSenetBordrolari): the cards an
/// operation may move and the receipt that moves them, with its card histories
/// (CekSenetHareketleri), bank movement and customer movement. verifySource runs before a write.
/// </summary>
internal sealed class ChequeReceiptStore(SqlConnection connection, ChequeReceiptContext context, int timeout, Action verifySource)
{
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] values)
        => SqlRowReader.Read(connection, tx, sql, timeout, ct, values.Prepend(("@company", context.Bank.Company)).ToArray());

    /// <summary>
    /// The cards the operation may pick (the mode's card type and statuses), at the given bank
    /// account when one is given, matching the search by number, serial or debtor; at most 101.
    /// </summary>
    internal async Task<object> Cards(string? search, int type, CancellationToken ct, int operation, int bank = 0)
    {
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var mode = ChequeOperationMode.Get(type, operation);
        var rows = await Rows(null, SqlXmlList.Materialize("@statuses") + SqlXmlList.Materialize("@types") +
            $"SELECT TOP(1001) k.* FROM dbo.{mode.Cards} k WHERE k.SirketKodu=@company AND k.Durumu IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@statuses")}) AND k.Tur IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@types")}) " +
            "AND (@bank=0 OR ISNULL(k.BankaId,0)=@bank) AND (@search=N'' OR CHARINDEX(@search,ISNULL(k.No,N'')+N' '+ISNULL(k.SeriNo,N'')+N' '+ISNULL(k.BorcluAdi,N''))>0) ORDER BY k.Vade,k.Id",
            ct, ("@statuses", SqlXmlList.Serialize(mode.AllowedStatuses)), ("@types", SqlXmlList.Serialize(mode.AllowedCardTypes)), ("@bank", mode.BankSelected ? bank : 0), ("@search", search ?? ""));
        return new { rows = rows.Where(context.Visible).Take(101).Select(AccountingVoucherStore.Exact).ToList(), title = ChequeReceiptSelection.For(type, operation).GuideTitle };
    }

    /// <summary>
    /// Writes the receipt, one history row per card with the card's next status, the bank movement
    /// when the operation posts to the bank and the customer movement when it posts to the
    /// customer, then runs afterWrite in the same transaction. A given posting must carry the
    /// cards' total. Returns the receipt id.
    /// </summary>
    internal async Task<object> SaveOperation(ChequeReceiptInput input, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? afterWrite = null, ChequeBankPosting? posting = null)
    {
        var mode = ChequeOperationMode.Get(input.Type, input.Operation);
        mode.Demand(input);
        if (input.Id != 0) throw new ArgumentException("Kayıtlı işlem bordrosu bu işlemle değiştirilemez.");
        if (!context.Bank.Access.Unrestricted && !context.Bank.Access.Departments.Contains(input.Department) || input.Hidden == true && !context.CanHidden) throw new ErpAccessDeniedException();
        verifySource();
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if ((await Rows(tx, "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(6,-1) AND Baslangic<=@date AND Bitis>=@date", ct, ("@date", input.Date))).Count > 0)
            throw new CardRuleException("İlgili tarih çek/senet modülü için kilitli.");
        var cards = new List<Dictionary<string, object?>>();
        foreach (var line in input.Lines)
        {
            var card = (await Rows(tx, $"SELECT * FROM dbo.{mode.Cards} WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", line.CardId))).SingleOrDefault();
            if (card is null || !context.Visible(card)) throw new ErpAccessDeniedException();
            if (!mode.AllowedStatuses.Contains(Convert.ToInt32(card["Durumu"] ?? 0)) || !mode.AllowedCardTypes.Contains(Convert.ToInt32(card["Tur"] ?? 0)))
                throw new CardRuleException("Kartın durumu bu işleme uygun değil: " + card.GetValueOrDefault("No"), 409);
            cards.Add(card);
        }
        decimal total = cards.Sum(c => Convert.ToDecimal(c["Tutar"] ?? 0m));
        if (posting is not null && posting.Amount != total) throw new CardRuleException("Kartların toplamı banka hareketi tutarıyla uyuşmuyor.", 409);
        var number = await SourceReceiptReferences.Number(connection, tx, new(context.Bank.Company, context.Bank.UserId, input.Department, 6, input.Type), input.NumberMode == "manual" ? input.Number : null, "CekSenetBordrolari", "ID", timeout, ct, true);
        if (input.CustomerId > 0) await SourceReceiptReferences.Customer(connection, tx, context.Bank.Company, context.Bank.Access, input.CustomerId, false, true, timeout, ct);
        var description = ChequeReceiptSelection.For(input.Type, input.Operation).GuideTitle + " işlem bordrosu " + number;
        var id = await Write(tx, "CekSenetBordrolari", "ID", new() { ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.Department, ["Tarih"] = input.Date, ["No"] = number, ["Turu"] = input.Type,
            ["IslemBordroTuru"] = input.Operation, ["CariId"] = input.CustomerId, ["BankaId"] = input.BankId, ["Tutar"] = total, ["GizliBelge"] = input.Hidden == true, ["Durumu"] = input.Status, ["Aciklama"] = description }, ct);
        var next = mode.NextStatus(false);
        foreach (var card in cards)
        {
            await Write(tx, "CekSenetHareketleri", "Id", new() { ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.Department, ["CekSenetId"] = card["Id"], ["BordroId"] = id, ["Tarih"] = input.Date,
                ["SonrakiDurumu"] = next, ["CariId"] = input.CustomerId, ["BankaId"] = mode.HistoryBank(input.BankId, Convert.ToInt32(card.GetValueOrDefault("BankaId") ?? 0), Convert.ToInt32(card.GetValueOrDefault("BankaId") ?? 0), false),
                ["CekSenetTuru"] = mode.CardType, ["Senet"] = mode.Note, ["Cek"] = !mode.Note, ["Aciklama"] = description }, ct);
            await Rows(tx, $"UPDATE dbo.{mode.Cards} SET Durumu=@next WHERE Id=@id AND SirketKodu=@company", ct, ("@next", next), ("@id", card["Id"]));
        }
        if (mode.BankPosting && input.BankId > 0)
        {
            var bank = posting ?? new ChequeBankPosting(total, total, 1, 1);
            // Money leaves the account for the company's own (debt) papers and comes in otherwise.
            await Write(tx, "BankaHareketleri", "ID", new() { ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.Department, ["BankaId"] = input.BankId, ["Tarih"] = input.Date, ["Turu"] = mode.BankMovementType,
                ["HareketModul"] = 6, ["HareketBelgeId"] = id, ["Borc"] = mode.Debt ? 0m : bank.LocalAmount, ["Alacak"] = mode.Debt ? bank.LocalAmount : 0m, ["Tutar"] = bank.LocalAmount,
                ["DovizTuru"] = bank.CurrencyId, ["DovizKuru"] = bank.Rate, ["DovizTutar"] = bank.Amount, ["GizliBelge"] = input.Hidden == true, ["Aciklama"] = description }, ct);
        }
        if (mode.CustomerPostingEnabled && input.CustomerId > 0)
        {
            var (customerType, debit, _) = mode.CustomerPosting(context.Detailed);
            var codes = (await Rows(tx, "SELECT DovizTuru,[MerkezBankasıKodu] Code FROM dbo.Dovizturleri", ct)).GroupBy(r => Convert.ToInt32(r["DovizTuru"])).ToDictionary(g => g.Key, g => Convert.ToString(g.First()["Code"]) ?? "");
            foreach (var p in CustomerPostings(input, cards, context.Detailed, codes))
                await Write(tx, "CariHareketleri", "ID", new() { ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.Department, ["CariId"] = input.CustomerId, ["Tarih"] = input.Date, ["Vade"] = p.DueDate ?? input.Date, ["Turu"] = customerType,
                    ["HareketModul"] = 6, ["HareketBelgeId"] = id, ["Borc"] = debit ? p.Amount : 0m, ["Alacak"] = debit ? 0m : p.Amount, ["Tutar"] = p.Amount, ["DovizTuru"] = p.CurrencyId, ["DovizKuru"] = p.Rate,
                    ["DovizTutar"] = p.ForeignAmount, ["ProjeId"] = p.ProjectId ?? 0, ["GizliBelge"] = input.Hidden == true, ["Aciklama"] = description }, ct);
        }
        if (afterWrite is not null) await afterWrite(tx, id, ct);
        await ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company, context.Bank.UserId, context.Bank.UserName, 6, input.Type, id, "Çek/senet işlem bordrosu eklendi", true, ct, details: ErpBusinessLog.Fields(("No", number), ("Tutar", total)));
        await tx.CommitAsync(ct);
        return new { id, number };
    }

    /// <summary>
    /// The customer side of a receipt through QuickNoteReturnRules.Postings: each card (in the
    /// receipt's line order) at its currency, amount, foreign amount, the line's rate, project and due date.
    /// </summary>
    internal static QuickNoteReturnPosting[] CustomerPostings(ChequeReceiptInput input, IReadOnlyList<Dictionary<string, object?>> cards, bool detailed, IReadOnlyDictionary<int, string> codes)
        => QuickNoteReturnRules.Postings(input.Date, [.. cards.Select((c, i) => new QuickNoteReturnLine(Convert.ToInt32(c.GetValueOrDefault("DovizTuru") ?? 1), Convert.ToDecimal(c.GetValueOrDefault("Tutar") ?? 0m),
            Convert.ToDecimal(c.GetValueOrDefault("DovizTutari") ?? 0m), input.Lines[i].Rate, c.GetValueOrDefault("ProjeId") is { } project ? Convert.ToInt32(project) : null, c.GetValueOrDefault("Vade") as DateTime?))],
            detailed, codes, new Dictionary<int, decimal>());

    async Task<int> Write(SqlTransaction tx, string table, string key, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct);
        foreach (var f in values.Keys.ToArray()) if (values[f] is decimal d) values[f] = SqlRecordSchema.ComputedDecimal(schema, f, d);
        SqlRecordSchema.Validate(schema, values, true);
        return await SqlRecordWriter.Write(connection, tx, table, key, 0, values, timeout, ct);
    }
}
