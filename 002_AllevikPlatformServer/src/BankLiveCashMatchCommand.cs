/*
 * Carries a cash-document match request; Undo is false unless passed explicitly.
 */
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal sealed record BankLiveCashMatchCommand(
    int Id,
    int CashDocumentId,
    string Scope,
    string Version,
    bool Undo = false);
