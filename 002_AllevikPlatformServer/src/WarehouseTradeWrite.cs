/*
 * Immutable record carrying one write's scope, identity, version, number, date, text and optional
 * links.
 */
namespace Allevik.Platform.Server;

internal sealed record WarehouseTradeWrite(string Scope, int Id, string Version, string No, DateTime Date, string Description, int? LinkType, int? ExportId, int? ImportId);
