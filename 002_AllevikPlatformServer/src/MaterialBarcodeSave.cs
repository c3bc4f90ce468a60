namespace Allevik.Platform.Server;

/// <summary>
/// A barcode of a material card: Id 0 adds one. Unit is the unit's sequence (BirimSira).
/// </summary>
internal sealed record MaterialBarcodeSave(int Id, string Barcode, int Unit, decimal Price, int Priority);
