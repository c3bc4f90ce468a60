namespace Allevik.Platform.Application;

public static class DalberaRules
{
    /// <summary>
    /// A writable copy of the material's unit columns: the codes Brm1–Brm4 and their factors
    /// Brm1Carpan–Brm4Carpan, as InvoiceUnits reads them. Missing columns stay null.
    /// </summary>
    public static Dictionary<string, object?> MaterialUnits(IReadOnlyDictionary<string, object?> material)
    {
        var units = new Dictionary<string, object?>();
        for (var index = 1; index <= 4; index++)
        {
            units["Brm" + index] = material.GetValueOrDefault("Brm" + index);
            units["Brm" + index + "Carpan"] = material.GetValueOrDefault("Brm" + index + "Carpan");
        }
        return units;
    }

    /// <summary>The first non-blank value, trimmed; "" when every value is blank.</summary>
    public static string First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>At most length characters of value; null gives "".</summary>
    public static string Left(string? value, int length) => value is null ? "" : value.Length <= length ? value : value[..length];

    /// <summary>The non-blank parts joined with " - ".</summary>
    public static string Join(params string?[] parts) => string.Join(" - ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    /// <summary>The record number written on the ERP document: the one the user typed, else blank for the ERP numbering.</summary>
    public static string RecordNumber(DalberaDocument document) => document.ManualNumber?.Trim() ?? "";

    /// <summary>A slip must carry the slip of its mode, and an order slip at least one line.</summary>
    public static void Validate(DalberaDocument document)
    {
        var valid = document.Mode switch
        {
            0 or 1 => document.Order?.Items is { Count: > 0 } items && items.All(i => i != null),
            2 => document.Credit?.Items is { Count: > 0 },
            3 => document.Cash != null,
            _ => false
        };
        if (!valid || document.Date.Year < 1753) throw new ArgumentException("Dalbera belgesi aktarım türüyle uyuşmuyor veya boş.");
    }

    /// <summary>A current-account item's collection is its credit; without an item the slip's credit counts.</summary>
    public static decimal CreditAmount(DalbeRaCurrAccSlip? slip, DalbeRaCurrAccItem? item) => item?.Credit ?? slip?.Credit ?? 0m;

    /// <summary>The amount a cash slip collects.</summary>
    public static decimal CashAmount(DalbeRaSafeDepositSlip cash) => cash.Amount;

    /// <summary>
    /// Discount rates 1–5 as given; the sixth carries rates 6–10 compounded, so 10 and 10 give 19.
    /// </summary>
    public static decimal[] Discounts(DalbeRaOrderItem line)
    {
        var rest = new[] { line.Dis6, line.Dis7, line.Dis8, line.Dis9, line.Dis10 }.Aggregate(1m, (kept, rate) => kept * (1m - rate / 100m));
        return [line.Dis1, line.Dis2, line.Dis3, line.Dis4, line.Dis5, (1m - rest) * 100m];
    }

    /// <summary>
    /// The unit, quantity and net unit price of an order line. An order keeps the slip's unit when
    /// the material has it (else its first unit); an invoice is written in the first unit with the
    /// base quantity. A free line has price 0; a VAT-inclusive price loses its VAT.
    /// </summary>
    public static DalberaUnit Unit(IReadOnlyDictionary<string, object?> units, DalbeRaOrderItem line, bool invoice)
    {
        var price = line.IsFree ? 0m : line.VATInc ? line.UnitPrice / (1m + line.VAT / 100m) : line.UnitPrice;
        string Name(int i) => Convert.ToString(units.GetValueOrDefault("Brm" + i))?.Trim() ?? "";
        if (invoice)
            return new(Name(1), line.BaseQuantity, line.BaseQuantity == 0 ? price : price * line.Quantity / line.BaseQuantity);
        var name = Enumerable.Range(1, 4).Select(Name).FirstOrDefault(n => n != "" && string.Equals(n, line.ProductUnitName?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Name(1);
        return new(name, line.Quantity, price);
    }
}

public sealed record DalberaUnit(string Name, decimal Quantity, decimal Price);
