/*
 * Record pairing a dated decimal amount with its center, code, name and account labels.
 */
using System;

#pragma warning disable IDE0130
namespace Allevik.Platform.Application;
#pragma warning restore IDE0130

public sealed record CostingExpense(
    int CenterId,
    string CenterName,
    DateTime Date,
    decimal Amount,
    string Code,
    string Name,
    string AccountCode,
    string AccountName);
