/*
 * Immutable records for scoped tracking requests: material choice, day-term change with basis
 * date, digit-precision change, and a versioned command.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Allevik.Platform.Contracts;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed record LantekNewMaterialChoice(string Scope, int MaterialId);

internal sealed record LantekNewTermChange(string Scope, string Days, DateTime Basis);

internal sealed record LantekNewPrecisionChange(
    string Scope,
    string Version,
    int Digits);

/// <summary>
/// Omitted optional arguments leave both confirmations false and both ids zero.
/// </summary>
internal sealed record LantekTrackingCommand(
    string Scope,
    string Version,
    bool Confirmed = false,
    int OperationId = 0,
    int DetailId = 0,
    bool RepeatConfirmed = false);
