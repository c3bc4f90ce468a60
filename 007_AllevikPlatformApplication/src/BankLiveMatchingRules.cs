/*
 * Normalizes currency, IBAN and tax text so values from different sources compare consistently. It
 * also picks one customer id from IBAN and tax match lists, and checks whether a debit/credit pair
 * equals a signed bank amount.
 */
namespace Allevik.Platform.Application;

public static class BankLiveMatchingRules
{
    public static string NormalizeCurrency(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        // Turkish lira aliases collapse to TRY. Unknown codes pass through trimmed and uppercased,
        // and null becomes empty.
        return normalized switch { "TR" or "TL" or "TRL" or "YTL" or "TRY" => "TRY", "EURO" => "EUR", "GB" => "GBP", _ => normalized };
    }

    public static string NormalizeIban(string? value) => (value ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();

    public static string NormalizeTax(string? value) => (value ?? string.Empty).Trim().Replace(" ", string.Empty);

    /// <summary>
    /// Preference order is a single id present in both lists, then a single IBAN id, then a single
    /// tax id. Zero means no clear suggestion. Example: IBAN {5,7} and tax {7} intersect to {7}, so
    /// the result is 7.
    /// </summary>
    public static int SuggestCustomer(IEnumerable<int> ibanMatches, IEnumerable<int> taxMatches)
    {
        var iban = ibanMatches.Distinct().ToArray();
        var tax = taxMatches.Distinct().ToArray();
        var intersection = iban.Intersect(tax).ToArray();
        if (intersection.Length == 1)
        {
            return intersection[0];
        }

        if (iban.Length == 1)
        {
            return iban[0];
        }

        return tax.Length == 1 ? tax[0] : 0;
    }

    public static bool SameAmount(decimal signedBankAmount, decimal debit, decimal credit, decimal foreignAmount, bool foreign, decimal commission)
    {
        // Rejects a zero bank amount, a negative side, both or neither side set, and any nonzero
        // commission.
        if (signedBankAmount == 0m || debit < 0m || credit < 0m || (debit > 0m && credit > 0m) || (debit == 0m && credit == 0m) || commission != 0m)
        {
            return false;
        }

        // In foreign mode the sign comes from which side is set (debit positive) and the magnitude
        // from foreignAmount. Otherwise the movement is debit minus credit, e.g. credit 150.00
        // gives -150.00.
        var movement = foreign ? (debit > 0m ? Math.Abs(foreignAmount) : -Math.Abs(foreignAmount)) : debit - credit;
        return Math.Sign(movement) == Math.Sign(signedBankAmount) && decimal.Round(Math.Abs(movement), 2) == decimal.Round(Math.Abs(signedBankAmount), 2);
    }
}
