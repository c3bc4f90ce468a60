namespace Allevik.Platform.Application;

/// <summary>
/// Cash movement (KasaFisleri) names and amounts shared by the cash screens, the cash book print
/// and the mobile collection transfer.
/// </summary>
public static class CashRules
{
    /// <summary>
    /// Type 1 is a cash collection, type 2 a cash payment; the other cash types print as a cash
    /// movement with their number.
    /// </summary>
    public static string TypeName(int type) => type switch
    {
        1 => "Nakit Tahsilat",
        2 => "Nakit Ödeme",
        _ => "Kasa Hareketi (" + type + ")"
    };

    /// <summary>
    /// The movement's amount in TL: its total, or debit plus credit when no total is stored. A TL
    /// account (currency 1 or none) or an amount already converted stays as it is; a foreign one is
    /// multiplied by its rate, a rate of zero or below counting as 1.
    /// </summary>
    public static decimal TryAmount(decimal debit, decimal credit, decimal total, decimal rate, int currency, int type, bool converted)
    {
        decimal amount = total != 0 ? total : debit + credit;
        return currency <= 1 || converted ? amount : amount * (rate > 0 ? rate : 1m);
    }
}
