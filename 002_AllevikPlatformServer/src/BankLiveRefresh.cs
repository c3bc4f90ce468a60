/*
 * Scope plus versions keyed by int; record equality compares that dictionary by reference.
 */
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal sealed record BankLiveRefresh(
    string Scope,
    Dictionary<int, string> Versions);
