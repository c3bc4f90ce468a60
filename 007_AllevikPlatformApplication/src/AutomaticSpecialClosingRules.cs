/*
 * Builds an AutomaticClosingPlan from account movements for a close or reset command. Build seeds
 * per-id open, special and foreign dictionaries from the rows. One branch, chosen by the action
 * and options, then mutates them. The local Plan function snapshots the dictionaries, sometimes
 * early. Reset restores full amounts and requests link deletion. Close acts only when Needs finds
 * the amounts out of step with the balance; it then either links debits to credits or nets one
 * side against the other.
 */
namespace Allevik.Platform.Application;

public static class AutomaticSpecialClosingRules
{
    /// <summary>
    /// Row ids must be unique, and existingLinks may only name ids present in rows, or the
    /// dictionary calls throw.
    /// </summary>
    public static AutomaticClosingPlan Build(
        AutomaticClosingMovement[] rows,
        int? cardCurrency,
        AutomaticSpecialClosingFilter filter,
        int[]? debitOrder = null,
        int[]? creditOrder = null,
        AutomaticClosingLink[]? existingLinks = null)
    {
        if (filter.Action != "close" && filter.Action != "reset")
            throw new ArgumentException("Kapatma komutu geçersiz.");
        var o = filter.Options ?? new AutomaticSpecialClosingOptions(false, false, false, false, false, false);
        // Related closing needs each eligible row on exactly one side, so a row with both a debit
        // and a credit is rejected before any state is built.
        if (filter.Action == "close" && o.Related &&
            rows.Any(r => r.Eligible && r.Debit > 0 && r.Credit > 0))
            throw new ArgumentException("Hareketin borç/alacak yönü belirsiz.");
        // Without a stored value, open defaults to Amount for related closing and to 0 otherwise;
        // special then defaults to Amount or to this open value.
        var open = rows.ToDictionary(r => r.Id, r => r.Open ?? (o.Related ? r.Amount : 0));
        var special = rows.ToDictionary(r => r.Id, r =>
            r.SpecialOpen ?? (o.Related ? r.Amount : open[r.Id]));
        var foreign = rows.ToDictionary(r => r.Id, r => r.Foreign);
        var links = new List<AutomaticClosingLink>();
        var delete = false;

        if (filter.Action == "reset")
        {
            foreach (var r in rows)
            {
                // The foreign amount becomes the special amount only when the currency is above 1;
                // a missing foreign amount is filled with Amount.
                special[r.Id] = r.Foreign is not null && r.Currency is > 1
                    ? r.Foreign.Value
                    : r.Amount;
                if (r.Foreign is null) foreign[r.Id] = r.Amount;
            }

            delete = true;
        }
        else if (Needs(rows, o.Related ? special : open))
        {
            // Needs checks special amounts for related closing and open amounts for the other
            // branches.
            if (o.Related)
            {
                var ordered = rows.Where(r => r.Eligible)
                    .OrderBy(r => o.ByDue ? r.Due ?? r.Date : r.Date)
                    .ThenBy(r => r.Id).ToArray();
                var byId = ordered.ToDictionary(r => r.Id);
                // An explicit order replaces the sorted filter and may only name eligible rows, or
                // the byId lookup throws.
                var debits = debitOrder is null
                    ? ordered.Where(r => r.Debit > 0).ToArray()
                    : debitOrder.Select(id => byId[id]).ToArray();
                var credits = creditOrder is null
                    ? ordered.Where(r => r.Credit > 0).ToArray()
                    : creditOrder.Select(id => byId[id]).ToArray();
                // Existing links touching a selected row are added back to both ends, so
                // counterparts outside the selection regain their amounts; selected rows then
                // restart from their full debit or credit.
                if (o.ResetBefore)
                {
                    var changedDebits = debits
                        .Select(r => r.Id).ToHashSet();
                    var changedCredits = credits
                        .Select(r => r.Id).ToHashSet();
                    foreach (var link in existingLinks ?? [])
                    {
                        if (changedDebits.Contains(link.DebitId) ||
                            changedCredits.Contains(link.CreditId))
                        {
                            special[link.DebitId] += link.Amount;
                            special[link.CreditId] += link.Amount;
                        }
                    }
                    foreach (var r in debits) special[r.Id] = r.Debit;
                    foreach (var r in credits) special[r.Id] = r.Credit;
                    delete = true;
                }

                // i persists across credits, so each debit is paid by successive credits in order;
                // the pointer advances only once a debit is used up.
                var i = 0;
                foreach (var credit in credits)
                {
                    while (i < debits.Length)
                    {
                        var debit = debits[i];
                        var debitOpen = SpecialAccountClosingRules.Open(
                            special[debit.Id], debit.Debit);
                        var creditOpen = SpecialAccountClosingRules.Open(
                            special[credit.Id], credit.Credit);
                        if (creditOpen <= 0) break;
                        if (debitOpen <= 0)
                        {
                            i++;
                            continue;
                        }
                        var amount = SpecialAccountClosingRules.Allocate(
                            debitOpen, creditOpen);
                        // Blocking fails the build only when a blocked row would actually receive
                        // a link.
                        if (debit.Blocked || credit.Blocked)
                            throw new ArgumentException(
                                "Fatura ödeme blokeli; ilişkili kapatma yapılamadı.");
                        special[debit.Id] = debitOpen - amount;
                        special[credit.Id] = creditOpen - amount;
                        links.Add(new AutomaticClosingLink(
                            debit.Id, credit.Id, amount,
                            SpecialAccountClosingRules.ForeignAmount(amount, credit.Rate)));
                        if (special[debit.Id] <= 0) i++;
                    }
                }
            }
            else if (!o.SeparateHidden && !o.SeparateProject &&
                     !o.SeparateSalesperson && cardCurrency == 1)
            {
                // The net balance stays open on the dominant side's newest rows. Example: older
                // debit 100, newer debit 50 and credit 120 give balance 30; the newer debit keeps
                // 30 open, and the older debit and the credit close.
                var balance = rows.Sum(r => r.Debit - r.Credit);
                var available = Math.Abs(balance);
                foreach (var r in rows) open[r.Id] = 0;
                foreach (var r in rows.Where(r => balance < 0
                        ? r.Credit > 0 : r.Debit > 0)
                    .OrderByDescending(r => r.Date)
                    .ThenByDescending(r => r.Id))
                {
                    var source = balance < 0 ? r.Credit : r.Debit;
                    open[r.Id] = Math.Min(source, available);
                    available -= open[r.Id];
                }
                // Blocked rows keep their stored open amount, or 0 when none is stored.
                foreach (var r in rows.Where(r => r.Blocked))
                    open[r.Id] = r.Open ?? 0;
            }
            else if (o.SeparateHidden)
            {
                // Hidden and visible rows are netted independently. In each group, the opposite
                // side's total is consumed from the oldest rows.
                foreach (var group in rows.GroupBy(r => r.Hidden))
                {
                    // At net 0, debitSide is false, so debits close and credits absorb the debit
                    // total.
                    var net = group.Sum(r => r.Debit - r.Credit);
                    var debitSide = net > 0;
                    decimal remaining = group.Sum(r => debitSide ? r.Credit : r.Debit);
                    foreach (var r in group
                        .OrderBy(r => r.Date).ThenBy(r => r.Id))
                    {
                        // Blocked rows keep their seeded open amount, though their debit and
                        // credit still count in the group totals.
                        if (r.Blocked) continue;
                        if (debitSide ? r.Credit > 0 : r.Debit > 0)
                        {
                            open[r.Id] = 0;
                            continue;
                        }
                        // Example: debits of 80 then 70 against a credit of 100; the older debit
                        // closes, remaining drops to 20, and the newer debit stays 50 open.
                        var source = SourceAmount(r);
                        if (source > remaining)
                        {
                            open[r.Id] = source - remaining;
                            remaining = 0;
                        }
                        else
                        {
                            open[r.Id] = 0;
                            remaining -= source;
                        }
                    }
                }
            }
            else
            {
                // Reached when the card currency is not 1, or when project or salesperson
                // separation is set.
                if (!o.SeparateHidden && !o.SeparateProject &&
                    !o.SeparateSalesperson)
                {
                    var balance = Math.Abs(rows.Sum(r => r.Debit - r.Credit));
                    // If the absolute balance exceeds the net open amount, open falls back to
                    // Amount; if it then exceeds their total, open falls back to Debit plus
                    // Credit. When the balance covers that total, the plan returns before netting.
                    var debitAvailable = rows.Sum(r => r.Debit > 0 ? open[r.Id] : r.Credit > 0 ? -open[r.Id] : 0);
                    if (balance > Math.Abs(debitAvailable))
                        foreach (var r in rows) open[r.Id] = r.Amount;
                    var creditAvailable = rows.Sum(r => open[r.Id]);
                    if (balance > creditAvailable)
                        foreach (var r in rows) open[r.Id] = r.Debit + r.Credit;
                    if (balance >= creditAvailable) return Plan();
                }
                // Sides are totalled in foreign amounts, 0 where missing, when the card currency
                // is above 1.
                var debitSum = rows.Sum(r => r.Debit > 0 ? cardCurrency is > 1 ? r.Foreign ?? 0 : r.Debit : 0);
                var creditSum = rows.Sum(r => r.Credit > 0 ? cardCurrency is > 1 ? r.Foreign ?? 0 : r.Credit : 0);
                var debitSide = debitSum - creditSum > 0;
                decimal remaining = debitSide ? creditSum : debitSum;
                foreach (var r in rows.OrderBy(r => r.Date).ThenBy(r => r.Id))
                {
                    if (r.Blocked) continue;
                    if (debitSide ? r.Credit > 0 : r.Debit > 0)
                    {
                        open[r.Id] = 0;
                        continue;
                    }
                    var source = SourceAmount(r);
                    // Same oldest-first consumption as the hidden branch; Math.Max keeps both open
                    // and remaining non-negative.
                    open[r.Id] = Math.Max(0, source - remaining);
                    remaining = Math.Max(0, remaining - source);
                }
            }
        }
        return Plan();

        // For reset, open is the stored Open or 0; the due date falls back to the movement date.
        AutomaticClosingPlan Plan() => new(rows.Select(r => new AutomaticClosingChange(
            r.Id, filter.Action == "reset" ? r.Open ?? 0 : open[r.Id],
            special[r.Id], foreign[r.Id], r.Due ?? r.Date)).ToArray(), [.. links], delete);
    }

    /// <summary>
    /// Unlike reset, an unset currency here also selects the foreign amount.
    /// </summary>
    static decimal SourceAmount(AutomaticClosingMovement r) =>
        r.Foreign is not null && r.Currency is null or >= 2 ? r.Foreign.Value : r.Amount;

    /// <summary>
    /// Returns false only when both tests pass. First, the side opposite the balance has nothing
    /// open, or both sides when the balance is zero. Second, debit open minus credit open equals
    /// the balance. Example: debit 100 and credit 40, with 60 open on the debit and 0 on the
    /// credit, returns false.
    /// </summary>
    static bool Needs(
        AutomaticClosingMovement[] rows,
        Dictionary<int, decimal> open)
    {
        var balance = rows.Sum(r => r.Debit - r.Credit);
        var debitAvailable = rows
            .Where(r => r.Debit > 0)
            .Sum(r => open[r.Id]);
        var creditAvailable = rows
            .Where(r => r.Credit > 0)
            .Sum(r => open[r.Id]);
        var accountingChange = balance > 0
            ? creditAvailable > 0
            : balance < 0
            ? debitAvailable > 0
            : debitAvailable > 0 || creditAvailable > 0;
        return accountingChange || balance != debitAvailable - creditAvailable;
    }
}
