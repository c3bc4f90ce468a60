using System;

namespace Allevik.Platform.Application.PreAccounting;

/// <summary>
/// The pre-accounting balance sheet to print: the balance date it was calculated for and its
/// hidden-document choice (2 includes hidden documents).
/// </summary>
public sealed record BalanceRequest(DateOnly Date, int Hidden = 0);
