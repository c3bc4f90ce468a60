/*
 * Carries one import request; by default it creates materials, skips operations and images, and is
 * unconfirmed.
 */
namespace Allevik.Platform.Server;

internal sealed record PdmImportCommand(
    string Xml,
    int MaterialId,
    int WarehouseId,
    bool CreateMaterials = true,
    bool ImportOperations = false,
    bool ImportImages = false,
    PdmImportImage[]? Images = null,
    string Scope = "",
    string Version = "",
    bool Confirmed = false);
