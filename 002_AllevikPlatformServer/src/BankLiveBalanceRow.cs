/*
 * Holds one account row's codes, currency and stored balance, with nullable stored date, as an
 * immutable value.
 */
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

/// <summary>
/// The last three positional parameters default to 1 when a caller omits them.
/// </summary>
internal sealed record BankLiveBalanceRow(
    int Id,
    string Code,
    string Name,
    string Version,
    string IntegrationId,
    string BankId,
    string Currency,
    decimal Stored,
    DateTime? StoredDate,
    int MappingCopies = 1,
    int BankMappingCopies = 1,
    int CurrencyId = 1);
