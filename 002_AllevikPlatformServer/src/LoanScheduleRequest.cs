/*
 * Loan schedule input whose numeric fields, including Count, may arrive as JSON strings.
 */
using System;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
sealed record LoanScheduleRequest(DateTime Date, decimal Amount, decimal Interest, decimal Tax, decimal Kkdf, int Count);
