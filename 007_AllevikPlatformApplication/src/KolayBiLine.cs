using System.IO.Compression;

namespace Allevik.Platform.Application;

/// <summary>
/// A single line of a kolaybi invoice.
/// </summary>
public sealed record KolayBiLine(
    string Code,
    string Name,
    decimal Quantity,
    string Unit,
    decimal Price,
    decimal Vat,
    decimal Discount,
    decimal Amount,
    decimal Net,
    decimal Tax,
    decimal Total,
    string Description);
