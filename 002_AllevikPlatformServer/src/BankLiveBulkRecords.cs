/*
 * Records for the bulk save of bank live movements: a request names an account, scope, duplicate
 * switch and rows, and a result holds one id's success, voucher and message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

internal sealed record BankLiveBulkRequest(
    int AccountId,
    string Scope,
    bool PreventDuplicates,
    List<BankLiveBulkRow> Rows);

/// <summary>
/// Numeric fields also accept JSON strings such as "12".
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record BankLiveBulkRow(
    int Id,
    string Version,
    int Type,
    int CounterBankId,
    int CustomerId,
    int ServiceId,
    int CurrencyId,
    decimal Rate,
    int CostCenterId,
    int ProjectId,
    bool ConfirmDuplicate = false);

internal sealed record BankLiveBulkResult(int Id, bool Success, int VoucherId, string Message, bool Duplicate = false, bool CounterPending = false);
