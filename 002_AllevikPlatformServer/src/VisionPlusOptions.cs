namespace Allevik.Platform.Server;

/// <summary>
/// Whether a VisionPlus import may create the customer and material cards it does not find.
/// </summary>
internal sealed record VisionPlusOptions(bool CreateCustomers, bool CreateMaterials);
