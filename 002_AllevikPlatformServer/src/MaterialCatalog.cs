namespace Allevik.Platform.Server;

/// <summary>
/// Material card types (Malzemeler.Turu) by index: 0–3 carry stock, 4 is a service, 5 and 6 are
/// the material and service classes child cards point to (MalzemeSinifId), 7 a deposit card.
/// </summary>
internal static class MaterialCatalog
{
    internal static readonly string[] Types = ["Ticari Mal", "Mamul", "Yarı Mamul", "Hammadde", "Hizmet", "Malzeme Sınıfı", "Hizmet Sınıfı", "Depozito"];
}

internal static class MaterialPresentation
{
    internal static bool IsService(int type) => type is 4 or 6;
}
