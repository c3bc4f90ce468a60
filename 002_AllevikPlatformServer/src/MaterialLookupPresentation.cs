namespace Allevik.Platform.Server;

/// <summary>
/// The material columns lookup screens show beside id, code and name, for a material table alias.
/// </summary>
internal static class MaterialLookupPresentation
{
    /// <summary>
    /// Main unit, category, sub-category and brand under the names the grids filter and sort by.
    /// </summary>
    internal static string Classification(string alias) =>
        $"{alias}.Brm1 unit,{alias}.Kategorikodu category,{alias}.AltKategorikodu subcategory,{alias}.Marka brand";

    /// <summary>
    /// The classification plus the unit columns InvoiceUnits.Read builds a unit list from.
    /// </summary>
    internal static string Columns(string alias) =>
        Classification(alias) + $",{alias}.Brm1,{alias}.Brm2,{alias}.Brm3,{alias}.Brm4,{alias}.Brm2Carpan,{alias}.Brm3Carpan,{alias}.Brm4Carpan";
}
