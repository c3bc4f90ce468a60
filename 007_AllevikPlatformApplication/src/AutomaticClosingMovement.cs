/*
 * Immutable snapshot of one movement: its amounts, optional currency data, dates, optional Open
 * and SpecialOpen values and three flags. The explicit constructor takes every property, so
 * callers must pass all fourteen. Deconstruct returns them in that same order for positional use,
 * and record equality compares all fourteen.
 */
namespace Allevik.Platform.Application;

public sealed record AutomaticClosingMovement
{
    public int Id { get; init; }
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public decimal Amount { get; init; }
    public decimal? Foreign { get; init; }
    public int? Currency { get; init; }

    /// <summary>
    /// Rate, Currency and Foreign are nullable independently, and nothing here ties one being set
    /// to another being set.
    /// </summary>
    public decimal? Rate { get; init; }

    public DateTime Date { get; init; }

    /// <summary>
    /// Due is nullable here, unlike the required Due on AutomaticClosingChange, so converting
    /// between the two needs a null case.
    /// </summary>
    public DateTime? Due { get; init; }

    /// <summary>
    /// A null Open or SpecialOpen is kept as given and is distinct from zero.
    /// </summary>
    public decimal? Open { get; init; }
    public decimal? SpecialOpen { get; init; }
    public bool Hidden { get; init; }
    public bool Blocked { get; init; }
    public bool Eligible { get; init; }

    public AutomaticClosingMovement
    (
        int Id,
        decimal Debit,
        decimal Credit,
        decimal Amount,
        decimal? Foreign,
        int? Currency,
        decimal? Rate,
        DateTime Date,
        DateTime? Due,
        decimal? Open,
        decimal? SpecialOpen,
        bool Hidden,
        bool Blocked,
        bool Eligible
    )
    {
        this.Id = Id;
        this.Debit = Debit;
        this.Credit = Credit;
        this.Amount = Amount;
        this.Foreign = Foreign;
        this.Currency = Currency;
        this.Rate = Rate;
        this.Date = Date;
        this.Due = Due;
        this.Open = Open;
        this.SpecialOpen = SpecialOpen;
        this.Hidden = Hidden;
        this.Blocked = Blocked;
        this.Eligible = Eligible;
    }

    /// <summary>
    /// Debit, Credit and Amount are all decimal and the three flags are all bool, so reordering one
    /// list without the other still compiles but swaps values.
    /// </summary>
    public void Deconstruct
    (
        out int Id,
        out decimal Debit,
        out decimal Credit,
        out decimal Amount,
        out decimal? Foreign,
        out int? Currency,
        out decimal? Rate,
        out DateTime Date,
        out DateTime? Due,
        out decimal? Open,
        out decimal? SpecialOpen,
        out bool Hidden,
        out bool Blocked,
        out bool Eligible
    )
    {
        Id = this.Id;
        Debit = this.Debit;
        Credit = this.Credit;
        Amount = this.Amount;
        Foreign = this.Foreign;
        Currency = this.Currency;
        Rate = this.Rate;
        Date = this.Date;
        Due = this.Due;
        Open = this.Open;
        SpecialOpen = this.SpecialOpen;
        Hidden = this.Hidden;
        Blocked = this.Blocked;
        Eligible = this.Eligible;
    }
}
