using System.Globalization;

namespace Allevik.Platform.Application;

/// <summary>
/// A Panorama record or parameter row by column name (case ignored).
/// </summary>
public sealed class PanoramaRow : Dictionary<string, object?>
{
    public PanoramaRow() : base(StringComparer.OrdinalIgnoreCase) { }

    public PanoramaRow(IDictionary<string, object?> values) : base(values, StringComparer.OrdinalIgnoreCase) { }

    /// <summary>
    /// Trimmed text; a missing, null or DBNull value reads as "".
    /// </summary>
    public string Text(string key) => this.GetValueOrDefault(key) is { } value and not DBNull ? (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim() : "";

    /// <summary>
    /// A missing, null or DBNull value reads as 0; text is read with the invariant culture.
    /// </summary>
    public decimal Number(string key) => this.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;
}
/// <summary>
/// What to list from Panorama: the mode (see PanoramaModeCatalog) and the date range.
/// </summary>
public sealed record PanoramaQuery(int Mode, DateTime Start, DateTime End);
/// <summary>
/// A Panorama document line: product code and name, unit with its order and conversion factor,
/// quantity, price, VAT, the six discount rates, depot and the maturity in days (as text when the
/// source gave one).
/// </summary>
public sealed record PanoramaIncomingLine(string Code, string MaterialName, string Unit, int UnitSequence, decimal Factor, decimal Quantity, decimal Price, decimal Vat,
    decimal[] Discounts, string Depot, int MaturityDays, string Maturity);
/// <summary>
/// A warehouse movement line and, for a transfer, the depot it enters.
/// </summary>
public sealed record PanoramaWarehouseLine(PanoramaIncomingLine Line, string TargetDepot);
