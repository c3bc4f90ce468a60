namespace Allevik.Platform.Server;

/// <summary>
/// The material columns a lookup or picker shows beside id, code and name, read from the material
/// table or alias given.
/// </summary>
internal static class MaterialLookupPresentation
{
    /// <summary>Category, sub-category and brand codes as category, subcategory and brand.</summary>
    internal static string Classification(string alias) => $"{alias}.Kategorikodu category,{alias}.AltKategorikodu subcategory,{alias}.Marka brand";

    /// <summary>The main unit as unit, then the classification.</summary>
    internal static string Columns(string alias) => $"{alias}.Brm1 unit," + Classification(alias);
}
