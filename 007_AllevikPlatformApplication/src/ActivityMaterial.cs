namespace Allevik.Platform.Application;

/// <summary>
/// A material card as the activity profit report groups it: type, code, category, group and
/// subcategory codes.
/// </summary>
public sealed record ActivityMaterial(int Id, int Type, string Code, string? Category, string? Group, string? Subcategory);
/// <summary>
/// A stock movement of a material with its costing figures.
/// </summary>
public sealed record ActivityMovement(int MaterialId, MaterialCostMovement Cost);
/// <summary>
/// The activity profit (sales) report filter: the period, the grouping (0 category, else group),
/// code ranges ("" for none), the warehouses valued and the cost method (0 last purchase, else
/// FIFO).
/// </summary>
public sealed record SalesReportFilter(DateTime From, DateTime To, int Group = 0, string GroupFrom = "", string GroupTo = "", string CategoryFrom = "", string CategoryTo = "",
    string SubcategoryFrom = "", string SubcategoryTo = "", string MaterialFrom = "", string MaterialTo = "", string[]? Warehouses = null, int CostMethod = 0);
