/*
 * Request shapes for export operations: an Intac export command and a packing write that carries
 * package fields along with its detail-line items.
 */
using System;

namespace Allevik.Platform.Server;

/// <summary>
/// Rate accepts a JSON quoted string as well as a plain number, through System.Text.Json's
/// AllowReadingFromString handling.
/// </summary>
internal sealed record ExportIntacCommand(string Scope, string Version, DateTime Date,
    [property: System.Text.Json.Serialization.JsonNumberHandling(
        System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)] decimal Rate,
    string GcbNo, DateTime? GcbDate, bool ConfirmRevalue);

internal sealed record ExportPackingItem(int DetailId, string Quantity);

internal sealed record ExportPackingWrite(string Scope, string Version, int Id, int PackageNumber,
    string PackageWeight, string PackageDescription, string Container, string Batch,
    DateTime? ProductionDate, DateTime? ExpiryDate, bool Separate, ExportPackingItem[] Items);
