using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

/// <summary>
/// One line of a customer (cari) voucher: its local amount, currency, rate and amount in that
/// currency.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CustomerVoucherLine(decimal Amount, int CurrencyId, decimal Rate, decimal ForeignAmount);
