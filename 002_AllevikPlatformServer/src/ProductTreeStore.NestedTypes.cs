/*
 * Builds a product's cost graph from its product trees and writes production voucher detail lines.
 * GraphLoader adds a tree's header, operations and lines into the graph, then follows an active
 * child tree for line materials of certain types, recursing with a copied ancestor path. Id sets
 * make each tree and operation enter the graph once. IncomingMovementFilter selects incoming cost
 * movements of chosen types, optionally capped at the loader's price date. ProductionPosting
 * writes one detail row per call under the header id kept for its movement type and adds outgoing
 * values to per-type totals.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore
{
    private sealed partial class GraphLoader
    {
        internal async Task LoadOperation(int op)
        {
            // Ids of zero or below and operations already loaded are skipped; a row not found for
            // this company or for the shared (null company) scope throws access denied.
            if (op <= 0 || !opIds.Add(op)) return;
            var row = (await store.Rows(t, "SELECT * FROM dbo.UretimOperasyonlari WITH(HOLDLOCK) WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)", ct, ("@id", op), ("@c", store.context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            graph.UretimOperasyonlari.Add(FromRow<ProductTreeCostEngine.UretimOperasyonlari>(row));
        }

        internal async Task LoadTree(ProductTreeSnapshot s, HashSet<int> path)
        {
            int id = I(s.Header, "Id");
            // The path holds only this branch's ancestors, so this guard limits depth rather than
            // total tree count.
            if (path.Count > 100) throw new CardRuleException("Maliyet ağacı güvenli görüntüleme derinliğini aşıyor.");
            // The path check catches a tree that appears among its own ancestors, while treeIds
            // below lets a tree reached from two branches be added once without error.
            if (!path.Add(id)) throw new CardRuleException("Ürün ağaçları arasında döngü var. Maliyet hesaplanamadı.");
            if (!treeIds.Add(id)) return;
            graph.UrunAgaclari.Add(FromRow<ProductTreeCostEngine.UrunAgaclari>(s.Header));
            await LoadMaterial(I(s.Header, "AnaMalzemeId"));
            foreach (var o in s.Operations)
            {
                graph.UrunAgacOperasyonlari.Add(FromRow<ProductTreeCostEngine.UrunAgacOperasyonlari>(o));
                await LoadOperation(I(o, "OperasyonId"));
            }
            foreach (var l in s.Lines)
            {
                graph.UrunAgaciDetaylari.Add(FromRow<ProductTreeCostEngine.UrunAgaciDetaylari>(l));
                await LoadMaterial(I(l, "MalzemeId"));
                // This relies on LoadMaterial having put this material into materials.
                int type = I(materials[I(l, "MalzemeId")], "Turu");
                // Only material types 2, 3 and 10 are expanded into their own tree, using the
                // active one with the lowest Id.
                if (type is 2 or 3 or 10)
                {
                    var rows = await store.Rows(t, "SELECT TOP(1) Id FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE SirketKodu=@c AND AnaMalzemeId=@m AND Aktif=1 ORDER BY Id", ct, ("@c", store.context.Company), ("@m", I(l, "MalzemeId")));
                    // new(path) copies the set, so sibling lines do not see each other's
                    // descendants as ancestors.
                    if (rows.SingleOrDefault() is { } child) await LoadTree(await store.Raw(I(child, "Id"), t, ct), new(path));
                }
            }
        }
    }

    private sealed class IncomingMovementFilter
    {
        public int[] types = [];
        public int slot;
        public GraphLoader loader = null!;

        /// <summary>
        /// With slot 1, movements dated after the loader's price date are excluded; any other slot
        /// accepts every date.
        /// </summary>
        internal bool Matches(MaterialCostMovement r) => r.Direction == 1 && types.Contains(r.Type) && (slot != 1 || r.Date <= loader.prices.Now);
    }

    private sealed class ProductionPosting
    {
        public Dictionary<int, decimal> totals = null!;
        public Dictionary<int, int> headers = null!;
        public ProductTreeStore store = null!;
        public Dictionary<string, object?> h = null!;
        public bool atVoucherDate;
        public SqlTransaction? t;
        public CancellationToken ct;

        /// <summary>
        /// Type 26 is the incoming line: it is kept out of the totals, is dated at BitisTarihi
        /// unless atVoucherDate is set, has no batch suffix in No and gets GirisCikisKodu 1. Every
        /// other type is outgoing with -1. For example, quantity 4, price 2.5 and unit factor 10
        /// give a value of 10 and a base quantity of 40.
        /// </summary>
        internal async Task AddLine(int type, int material, decimal quantity, InvoiceUnit unit, decimal price, Dictionary<string, object?> w)
        {
            decimal value = quantity * price;
            // totals must already hold a key for each non-26 type, or this indexer throws.
            if (type != 26) totals[type] += value;
            var row = new Dictionary<string, object?>
            {
                ["BelgeId"] = headers[type], ["Turu"] = type, ["SirketKodu"] = store.context.Company, ["BolumKodu"] = S(h, "BolumKodu"), ["MalzemeId"] = material,
                ["AmbarKodu"] = S(w, "AmbarKodu"), ["Tarih"] = type == 26 && !atVoucherDate ? h["BitisTarihi"] : h["Tarih"], ["No"] = "Uretim" + S(h, "No") + (type == 26 ? "" : " Parti : " + S(h, "PartiNo")),
                ["Miktar"] = quantity, ["AnaMiktari"] = quantity * unit.Factor, ["Brm"] = unit.Name, ["BrmSira"] = unit.Sequence, ["BrmCarpani"] = unit.Factor,
                ["BrmFiyati"] = price, ["GirisCikisKodu"] = type == 26 ? 1 : -1, ["Brut"] = value, ["Net"] = value, ["GenelTutar"] = value, ["KayitTarihi"] = DateTime.Now,
                ["Aciklama"] = "Parti No: " + S(h, "PartiNo"), ["AmbarFisAltSatiri"] = false
            };
            // Tax, discount, account and related columns, plus Isk1 to Isk8 and their Tutar
            // columns, are all set to zero.
            foreach (string column in new[] { "KdvOran", "Kdv", "IskTutari", "Masraf", "EkKdv", "CariHesapId", "CariHesapSubeId", "PersonelId",
                     "PlasiyerId", "LotId", "BorsaTescilUcretOrani", "SgkPrimKesintisiOrani", "GvStopajOrani", "GenelIsk1", "GenelIskTutar1",
                     "IsTanimId", "IsTanimKalemDetayId", "TevfikatPay", "TevfikatPayda", "TevfikatTutar" }.Concat(Enumerable.Range(1, 8).SelectMany(i => new[] { "Isk" + i, "Isk" + i + "Tutar" })))
                row[column] = 0;
            await store.ProductionWrite(t, "BelgeDetaylari", "ID", 0, row, ct);
        }
    }

    private sealed partial class TreeView
    {
        public List<Dictionary<string, object?>> result = null!;
        public string kind = null!;
        public ProductTreeStore store = null!;
        public CancellationToken ct;
    }
}
