namespace Allevik.Platform.Server;

/// <summary>Whether the control service ran for an order, and its shipment-blocking warnings.</summary>
internal sealed record OrderPreShipmentControlResult(int OrderId, bool Controlled, int WarningCount, string Summary);
