namespace Allevik.Platform.Server;

/// <summary>
/// SQL column expressions for customer movement lists over dbo.CariHareketleri aliased h. Column
/// names are fixed by the callers, never user input.
/// </summary>
internal static class CustomerMovementSqlPresentation
{
    /// <summary>
    /// The side's amount in the movement's currency: the foreign amount for a foreign-currency
    /// movement (currency above 1), the local amount otherwise, and 0 when the side is empty.
    /// </summary>
    internal static string Foreign(string amount, string currency, string foreignAmount)
        => $"CASE WHEN ISNULL(h.[{amount}],0)>0 THEN CASE WHEN ISNULL(h.[{currency}],1)>1 THEN ISNULL(h.[{foreignAmount}],0) ELSE h.[{amount}] END ELSE 0 END";
}
