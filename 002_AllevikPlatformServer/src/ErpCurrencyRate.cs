namespace Allevik.Platform.Server;

/// <summary>
/// A currency rate and the date of the quote it came from; 0 and null when none was found.
/// </summary>
internal sealed record ErpCurrencyRate(decimal Value, DateTime? Date);
