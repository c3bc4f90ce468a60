using System;

namespace Allevik.Platform.Application.PreAccounting;

/// <summary>The pre-accounting balance sheet to print: the balance date it was calculated for.</summary>
public sealed record BalanceRequest(DateOnly Date);
