/*
 * Immutable voucher amount and rate data; its JSON number fields may also arrive as quoted
 * strings.
 */
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
sealed record BankVoucherCalculation(decimal Amount, decimal ForeignAmount, decimal Rate, decimal CounterRate, bool FromForeign, int Type = 0, decimal Debit = 0m, decimal Credit = 0m);
