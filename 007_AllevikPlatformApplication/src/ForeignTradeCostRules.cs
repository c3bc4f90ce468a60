namespace Allevik.Platform.Application;

/// <summary>An order's amounts in the base currency, its own foreign total and its rate.</summary>
public sealed record ExportOrderAmount(decimal Net, decimal Tax, decimal Total, decimal ForeignTotal, decimal? Rate);

/// <summary>One voucher line a freight or insurance cost is spread over, with each basis.</summary>
public sealed record ExportCostLine(int Id, decimal Amount, decimal Quantity, decimal Weight, decimal Volume);

/// <summary>The part of the cost one line carries.</summary>
public sealed record ExportCostShare(int Id, decimal Share);

/// <summary>
/// Spreads a foreign trade cost (freight, insurance) over the voucher lines in proportion to the
/// chosen key: amount, quantity, weight or volume. Shares are rounded to five places and the last
/// line takes what is left, so the shares always add up to the cost.
/// </summary>
public static class ForeignTradeCostRules
{
    public static ExportCostShare[] Allocate(decimal cost, ExportCostLine[] lines, string key)
    {
        Func<ExportCostLine, decimal> basis = key switch
        {
            "amount" => l => l.Amount, "quantity" => l => l.Quantity, "weight" => l => l.Weight, "volume" => l => l.Volume,
            _ => throw new ArgumentException("Dağıtım anahtarı geçersiz.")
        };
        if (lines.Length == 0) throw new ArgumentException("Dağıtılacak satır bulunamadı.");
        if (lines.Any(l => basis(l) < 0) || lines.Sum(basis) == 0) throw new ArgumentException("Dağıtım anahtarına göre toplam sıfır; masraf dağıtılamaz.");
        var total = lines.Sum(basis);
        decimal distributed = 0;
        var shares = new ExportCostShare[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            var share = i == lines.Length - 1 ? cost - distributed : Math.Round(cost * basis(lines[i]) / total, 5, MidpointRounding.AwayFromZero);
            distributed += share;
            shares[i] = new ExportCostShare(lines[i].Id, share);
        }
        return shares;
    }
}
