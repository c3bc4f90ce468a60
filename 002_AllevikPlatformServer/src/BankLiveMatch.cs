/*
 * Pairs an account row with an optional balance, optional bank date and state string.
 */
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal sealed record BankLiveMatch(
    BankLiveBalanceRow Account,
    decimal? Balance,
    DateTime? BankDate,
    string State);
