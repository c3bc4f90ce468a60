using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore
{
    private readonly SqlConnection axcm = connection;
    private readonly ProductionRecipeContext axcn = context;
    private readonly int axco = timeout;

    /// <summary>
    /// A material graph load's operation step, run with that load's state.
    /// </summary>
    Task LoadOperation(int op, HashSet<int> opIds, HashSet<int> treeIds, Dictionary<int, Dictionary<string, object?>> materials, ProductTreeCostEngine.Erp_EntitiyEntities graph, SqlTransaction t, CancellationToken ct) =>
        new qjc { epwm = this, opIds = opIds, treeIds = treeIds, materials = materials, graph = graph, t = t, ct = ct }.LoadOperation(op);

    private sealed partial class qjc
    {
        public ProductTreeStore epwm = null!;
        public HashSet<int> opIds = [];
        public HashSet<int> treeIds = [];
        public Dictionary<int, Dictionary<string, object?>> materials = [];
        public ProductTreeCostEngine.Erp_EntitiyEntities graph = new();
        public ProductTreeCostEngine.Prices prices = new();
        public SqlTransaction t = null!;
        public CancellationToken ct;

        Task epwn(int material) => epwm.LoadGraph(material, opIds, treeIds, materials, graph, t, ct);
    }
}
