/*
 * Carries a counter request; ConfirmDifferentAmount is false unless passed explicitly.
 */
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal sealed record BankLiveCounterCommand(
    int Id,
    int CounterId,
    string Scope,
    string Version,
    bool ConfirmDifferentAmount = false);
