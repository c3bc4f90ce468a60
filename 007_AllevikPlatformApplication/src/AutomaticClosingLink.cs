/*
 * Immutable record pairing a DebitId with a CreditId, plus the Amount and optional Foreign value
 * between them; the constructor and Deconstruct use one order.
 */
namespace Allevik.Platform.Application;

public sealed record AutomaticClosingLink
{
    public int DebitId { get; init; }
    public int CreditId { get; init; }
    public decimal Amount { get; init; }
    public decimal? Foreign { get; init; }

    public AutomaticClosingLink(
        int DebitId,
        int CreditId,
        decimal Amount,
        decimal? Foreign
        )
    {
        this.DebitId = DebitId;
        this.CreditId = CreditId;
        this.Amount = Amount;
        this.Foreign = Foreign;
    }

    /// <summary>
    /// DebitId and CreditId are both int, so this order must stay matched to the constructor's or
    /// deconstruction silently swaps them.
    /// </summary>
    public void Deconstruct(
        out int DebitId,
        out int CreditId,
        out decimal Amount,
        out decimal? Foreign
        )
    {
        DebitId = this.DebitId;
        CreditId = this.CreditId;
        Amount = this.Amount;
        Foreign = this.Foreign;
    }
}
