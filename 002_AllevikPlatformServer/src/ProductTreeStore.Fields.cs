using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore
{
    private readonly SqlConnection connection = connection;
    private readonly ProductionRecipeContext context = context;
    private readonly int timeout = timeout;

    /// <summary>
    /// A tree line's quantity for a production of quantity × factor base units from a tree made
    /// for treeQuantity: 2 per 10 gives 6 for 30. A tree with no base quantity can't be scaled.
    /// </summary>
    private static decimal Scale(decimal treeQuantity, decimal quantity, decimal factor, decimal line) =>
        treeQuantity == 0 ? throw new CardRuleException("Ana miktarı sıfır olan ürün ağacından üretim yapılamaz.", 409) : line * quantity * factor / treeQuantity;

    /// <summary>
    /// A material graph load's operation step, run with that load's state.
    /// </summary>
    Task LoadOperation(int op, HashSet<int> opIds, HashSet<int> treeIds, Dictionary<int, Dictionary<string, object?>> materials, ProductTreeCostEngine.Erp_EntitiyEntities graph, SqlTransaction t, CancellationToken ct) =>
        new GraphLoader { store = this, opIds = opIds, treeIds = treeIds, materials = materials, graph = graph, t = t, ct = ct }.LoadOperation(op);

    private sealed partial class GraphLoader
    {
        public ProductTreeStore store = null!;
        public HashSet<int> opIds = [];
        public HashSet<int> treeIds = [];
        public Dictionary<int, Dictionary<string, object?>> materials = [];
        public ProductTreeCostEngine.Erp_EntitiyEntities graph = new();
        public ProductTreeCostEngine.Prices prices = new();
        public SqlTransaction t = null!;
        public CancellationToken ct;

        Task LoadMaterial(int material) => store.LoadGraph(material, opIds, treeIds, materials, graph, t, ct);
    }
}
