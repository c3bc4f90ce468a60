using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// A product tree save. Mode is "standard", "route" or "operations"; null Lines or Operations
/// leave the stored rows untouched. CopyFrom names the tree (and its version) a new tree copies.
/// </summary>
internal sealed record ProductTreeWrite(
    string Scope, int Id, string Version, Dictionary<string, JsonElement> Header,
    RecipeRowWrite[]? Lines = null, RecipeRowWrite[]? Operations = null, string Mode = "standard",
    ProductTreeCopySource? CopyFrom = null, bool ConfirmLinkedDelete = false, bool AllowDuplicateLines = false);

internal sealed record ProductTreeCopySource(int Id, string Version);

/// <summary>
/// A confirmed command on one tree: "delete", "approve", "unapprove", "draft" or "real".
/// </summary>
internal sealed record RecipeCommand(string Scope, int Id, string Version, string Action, bool Confirm = false);

/// <summary>
/// The cost centers selected for a tree.
/// </summary>
internal sealed record RecipeCostCenters(string Scope, string Version, int[] Selected);

/// <summary>
/// Tree maintenance run against the version its preview was read at.
/// </summary>
internal sealed record TreeMaintenance(string Scope, string Version, bool Confirm = false);

/// <summary>
/// A change to an operation's images or documents: Action is "image-add", "image-delete",
/// "document-add", "document-delete" and the like; Bytes arrive base64-encoded.
/// </summary>
internal sealed record ProjectFileCommand(
    string Scope, string Version, string Action, int FileId = 0, string? Name = null, string? Mime = null,
    byte[]? Bytes = null, string Description = "", string Group = "");

/// <summary>
/// One line of a tree production: the material, quantity and waste in the chosen unit, an
/// optional price (prices need price rights), the tree line it came from, and Expense for service
/// lines. ScaleFromTree takes quantity and waste from the source line scaled to the produced
/// amount.
/// </summary>
internal sealed record TreeProductionLine(
    int MaterialId, decimal Quantity, string Unit = "", int Sequence = 0, decimal? Factor = null, decimal Waste = 0m,
    decimal? Price = null, int WarehouseId = 0, int SourceLineId = 0, bool Expense = false, bool ScaleFromTree = false,
    string Description = "");

/// <summary>
/// A product tree as read under the caller's scope: its header, component lines and operations,
/// with the operations' image and document rows (content hashes, not bytes).
/// </summary>
internal sealed class ProductTreeSnapshot(Dictionary<string, object?> header, Dictionary<string, object?>[] lines, Dictionary<string, object?>[] operations)
{
    public Dictionary<string, object?> Header { get; } = header;
    public Dictionary<string, object?>[] Lines { get; } = lines;
    public Dictionary<string, object?>[] Operations { get; } = operations;
    public Dictionary<string, object?>[] Images { get; set; } = [];
    public Dictionary<string, object?>[] Documents { get; set; } = [];
}
