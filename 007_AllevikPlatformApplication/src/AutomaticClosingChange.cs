/*
 * Holds one change as an immutable record: an Id, Open and SpecialOpen amounts, an optional
 * Foreign amount and a Due date, compared by value across all five properties.
 */
namespace Allevik.Platform.Application;

public sealed record AutomaticClosingChange
{
    public int Id { get; init; }
    public decimal Open { get; init; }
    public decimal SpecialOpen { get; init; }
    public decimal? Foreign { get; init; }
    public DateTime Due { get; init; }

    public AutomaticClosingChange
            (
            int Id,
            decimal Open,
            decimal SpecialOpen,
            decimal? Foreign,
            DateTime Due
            )
    {
        this.Id = Id;
        this.Open = Open;
        this.SpecialOpen = SpecialOpen;
        this.Foreign = Foreign;
        this.Due = Due;
    }

    /// <summary>
    /// Keeps the constructor's parameter order; Open and SpecialOpen share a type, so reordering
    /// only one side would swap them without a compile error.
    /// </summary>
    public void Deconstruct
            (
            out int Id,
            out decimal Open,
            out decimal SpecialOpen,
            out decimal? Foreign,
            out DateTime Due
            )
    {
        Id = this.Id;
        Open = this.Open;
        SpecialOpen = this.SpecialOpen;
        Foreign = this.Foreign;
        Due = this.Due;
    }
}
