using System.Security.Cryptography;
using Application.Bank;

namespace Allevik.Platform.Server;

/// <summary>
/// Record equality compares Versions by dictionary reference, not by entries.
/// </summary>
internal sealed record BankLiveRefresh(
    string Scope,
    Dictionary<int, string> Versions);
