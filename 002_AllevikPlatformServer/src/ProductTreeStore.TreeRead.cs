/*
 * Builds a flattened, keyed view of product trees and loads a single tree with its related rows.
 * AppendNode walks one tree snapshot's operations or lines, chosen by `kind`, and adds each as an
 * item to the shared `result` list. It then recurses into the first active sub-tree of each line's
 * material, loading it through Raw. Raw reads the header, lines, operations, images and documents,
 * and takes update and hold locks only when a transaction is supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
namespace Allevik.Platform.Server;
internal sealed partial class ProductTreeStore {
    private sealed partial class TreeView
    {
        internal async Task AppendNode(ProductTreeSnapshot current, int level, HashSet<int> path, string prefix, string parentNode)
        {
            // The path set holds only the ancestors of this branch, so a tree may still show up in
            // two sibling branches, but a tree that reaches itself again is rejected as a cycle.
            if (!path.Add(ProductTreeStore.I(current.Header, "Id")))
                throw new CardRuleException("Alt ürün ağaçları arasında döngü var. Görünüm oluşturulamadı.", 409, null);
            // The view stops at 10000 items or 100 levels of nesting.
            if (result.Count > 10000 || level > 100)
                throw new CardRuleException("Ağaç görünümü güvenli görüntüleme sınırını aşıyor.", 409, null);

            var rows = kind == "operations" ? current.Operations : current.Lines;
            var parentField = kind == "operations" ? "UstId" : "UstAgacDetayId";
            var depths = ProductTrees.HierarchyDepths(rows.Select(r => (ProductTreeStore.I(r, "Id"), ProductTreeStore.I(r, parentField))));

            // Rows are sorted by their depth in the hierarchy, so shallower rows are appended
            // before deeper ones.
            foreach (var row in rows.OrderBy(r => depths[ProductTreeStore.I(r, "Id")]))
            {
                if (result.Count >= 10000)
                    throw new CardRuleException("Ağaç görünümü güvenli görüntüleme sınırını aşıyor.", 409, null);

                // For example, prefix "12-" and Id 5 give the key "12-5", which keeps keys unique
                // across nested sub-trees.
                var nodeKey = prefix + ProductTreeStore.I(row, "Id");
                var item = new Dictionary<string, object>(row)
                {
                    { "Seviye", level + depths[ProductTreeStore.I(row, "Id")] },
                    { "AgacNo", current.Header.GetValueOrDefault("No") },
                    { "NodeKey", nodeKey }
                };
                // A row with no parent (0 or less) hangs under parentNode; any other row points to
                // its parent's key within the same prefix.
                item.Add("ParentKey", ProductTreeStore.I(row, parentField) <= 0 ? parentNode : prefix + ProductTreeStore.I(row, parentField));

                if (kind == "operations")
                {
                    // Operation rows with no OperasyonId are skipped and never added to the
                    // result.
                    if (ProductTreeStore.I(row, "OperasyonId") <= 0)
                        continue;
                    var operation = (await store.Rows(null, "SELECT No,Adi FROM dbo.UretimOperasyonlari WHERE Id=@id AND (SirketKodu=@c OR SirketKodu IS NULL)", ct, ("@id", ProductTreeStore.I(row, "OperasyonId")), ("@c", store.context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                    item["Kodu"] = operation["No"];
                    item["Adi"] = operation["Adi"];
                }
                else
                {
                    var material = await store.Material(ProductTreeStore.I(row, "MalzemeId"), null, ct);
                    item["Kodu"] = material.GetValueOrDefault("Kodu");
                    item["Adi"] = material.GetValueOrDefault("Adi");
                    item["MalzemeTuru"] = material.GetValueOrDefault("Turu");
                    item["AltAgac"] = true;
                }

                if (!store.context.CanPrices)
                    ProductionRecipeStore.HidePrices(item);
                // Ids are sequential and 1-based, following the order in which items are appended.
                item["id"] = result.Count + 1;
                result.Add(item);
            }

            foreach (var line in current.Lines)
            {
                var subTree = (await store.Rows(null, "SELECT TOP(1) * FROM dbo.UrunAgaclari WHERE AnaMalzemeId=@m AND Aktif=1 AND SirketKodu=@c ORDER BY Id", ct, ("@m", ProductTreeStore.I(line, "MalzemeId")), ("@c", store.context.Company))).SingleOrDefault();
                if (subTree == null)
                    continue;
                if (!store.Allowed(subTree))
                    throw new ErpAccessDeniedException();

                var nodeKey = prefix + ProductTreeStore.I(line, "Id");
                // In "tree" mode, a sub-tree is nested one level below its line and hangs from
                // that line's node; other kinds attach it to this call's parentNode at level + 1.
                var depth = kind == "tree" ? depths[ProductTreeStore.I(line, "Id")] : 0;
                var snapshot = await store.Raw(ProductTreeStore.I(subTree, "Id"), null, ct);
                // Each branch gets its own copy of the path, so siblings don't see each other's
                // visits.
                await AppendNode(snapshot, level + depth + 1, new HashSet<int>(path), nodeKey + "-", kind == "tree" ? nodeKey : parentNode);
            }
        }
    }

    internal async Task<ProductTreeSnapshot> Raw(int id, SqlTransaction t, CancellationToken ct)
    {
        // With no transaction the header is read without locks; with one, the row stays locked
        // until the transaction ends.
        var header = (await Rows(t, "SELECT * FROM dbo.UrunAgaclari " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", context.Company))).SingleOrDefault();
        if (header == null)
            throw new ErpAccessDeniedException();
        if (!Allowed(header))
            throw new ErpAccessDeniedException();

        var lines = (await Rows(t, "SELECT * FROM dbo.UrunAgaciDetaylari WITH(HOLDLOCK) WHERE AgacId=@id ORDER BY Sira,Id", ct, ("@id", id))).ToArray();
        var operations = (await Rows(t, "SELECT * FROM dbo.UrunAgacOperasyonlari WITH(HOLDLOCK) WHERE [Agacıd]=@id ORDER BY SiraNo,Id", ct, ("@id", id))).ToArray();

        // The header's main material joins the line materials; each distinct positive id is passed
        // to Material once, and the results are not kept.
        var materialIds = lines.Select(r => ProductTreeStore.I(r, "MalzemeId")).Append(ProductTreeStore.I(header, "AnaMalzemeId"));
        foreach (var materialId in materialIds.Where(i => i > 0).Distinct())
            await Material(materialId, t, ct);

        var snapshot = new ProductTreeSnapshot(header, lines, operations);
        // Images and documents carry a SHA-256 hash of their content instead of the binary column
        // itself.
        snapshot.Images = (await Rows(t, "SELECT ID,UrunAgacOperasyonId,AnaResim,GrupAdi,HASHBYTES('SHA2_256',CONVERT(varbinary(max),img1)) ContentHash FROM dbo.UrunAgaciOperasyonResimleri WITH(HOLDLOCK) WHERE UrunAgacId=@id ORDER BY ID", ct, ("@id", id))).ToArray();
        snapshot.Documents = (await Rows(t, "SELECT Id,UrunAgacOperasyonId,Aciklama,DosyaAdi,DosyaTuru,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.UrunAgaciOperasyonDokumanBelge WITH(HOLDLOCK) WHERE UrunAgacId=@id ORDER BY Id", ct, ("@id", id))).ToArray();
        return snapshot;
    }
}
