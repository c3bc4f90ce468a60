using System.Globalization;

namespace Allevik.Platform.Application;

/// <summary>
/// A material's sales unit: Brm1 (the base unit) through Brm4, each with its own
/// conversion factor (Brm1Carpan...).
/// </summary>
public sealed record InvoiceUnit(int Sequence, string Name, decimal Factor);

public static class InvoiceUnits
{
    /// <summary>Reads units 1-4 from the material record, in order.</summary>
    public static InvoiceUnit[] Read(IReadOnlyDictionary<string, object?> material)
    {
        var units = new List<InvoiceUnit>();
        for (var sequence = 1; sequence <= 4; sequence++)
        {
            var name = Convert.ToString(material.GetValueOrDefault("Brm" + sequence), CultureInfo.InvariantCulture) ?? string.Empty;
            var raw = material.GetValueOrDefault("Brm" + sequence + "Carpan");
            var factor = sequence == 1
                ? 1m // base unit: factor 1 by definition
                : raw is null or DBNull ? 0m : Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
            // Brm1 always exists as the base unit. Units 2-4 need a name and a positive factor.
            if (sequence == 1 || (!string.IsNullOrWhiteSpace(name) && factor > 0m))
                units.Add(new InvoiceUnit(sequence, string.IsNullOrWhiteSpace(name) ? string.Empty : name, factor));
        }
        return [.. units];
    }

    /// <summary>Resolves the chosen unit for a line: the unit named in the line PLUS the factor
    /// captured when it was picked. If the material's conversion factor changed since it was
    /// picked, the operator must re-pick rather than repricing silently.</summary>
    public static InvoiceUnit Resolve(IReadOnlyDictionary<string, object?> material, InvoiceLineInput line)
    {
        var requested = string.IsNullOrWhiteSpace(line.Unit) ? string.Empty : line.Unit;
        // No unit name with sequence 0 or 1 means the base unit, and the material is not read.
        InvoiceUnit[] matches = requested.Length == 0 && line.UnitSequence is 0 or 1
            ? [new InvoiceUnit(1, string.Empty, 1m)] // omitted unit = the base unit
            : [.. Read(material).Where(unit => unit.Name == requested &&
                (line.UnitSequence == 0 || unit.Sequence == line.UnitSequence))];
        if (matches.Length != 1)
            throw new ArgumentException("Malzemenin tanımlı ve geçerli bir birimini seçin.");

        var unit = matches[0];
        // This is skipped when no factor was captured. Decimal equality ignores scale, so 2.0
        // equals 2.
        if (line.UnitFactor is decimal expected && expected != unit.Factor)
            throw new ArgumentException("Malzemenin birim çarpanı değişti. Malzemeyi yeniden seçin.");
        return unit;
    }
}
