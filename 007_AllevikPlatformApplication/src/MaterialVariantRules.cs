namespace Allevik.Platform.Application;

/// <summary>
/// The eight variant columns of a material variant row (MalzemeVaryantTablosu), each holding a
/// VaryantDetaylari id, with the label shown for each.
/// </summary>
public static class MaterialVariantRules
{
    public static readonly string[] Fields = Enumerable.Range(1, 8).Select(i => "Varyant" + i + "DetayId").ToArray();
    public static readonly string[] Labels = Enumerable.Range(1, 8).Select(i => "Varyant " + i).ToArray();
}
