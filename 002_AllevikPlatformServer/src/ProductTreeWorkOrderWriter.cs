using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Who creates a product tree work order and for which department.
/// </summary>
internal sealed record ProductTreeWorkContext(string Company, int UserId, string Name, string Login, string Department);

/// <summary>
/// Writes a product tree work order (UrunAgacIsemirleri) with the tree's lines
/// (UrunAgacIsemirDetaylari) and, when asked, its operations (UrunAgacIsemirleriOperasyonlari),
/// scaled from the tree's base quantity to the order's. Runs in the caller's transaction.
/// </summary>
internal sealed class ProductTreeWorkOrderWriter(SqlConnection connection, ProductTreeWorkContext context, int timeout)
{
    /// <summary>
    /// Each line material goes through checkMaterial first. An order without a number gets its id
    /// as number. Columns the detail tables lack are not copied. Returns the new order id.
    /// </summary>
    internal async Task<int> Create(SqlTransaction t, Dictionary<string, object?> values, Dictionary<string, object?> tree, Func<int, Task> checkMaterial, bool operations, CancellationToken ct)
    {
        var header = new Dictionary<string, object?>(values);
        header.TryAdd("SirketKodu", context.Company);
        header.TryAdd("BolumKodu", context.Department);
        header.TryAdd("EkleyenKullaniciId", context.UserId);
        header.TryAdd("EkleyenKullaniciAdi", context.Name + " · Web App");
        header.TryAdd("EklemeZamani", DateTime.Now);
        int id = await SqlRecordWriter.Write(connection, t, "UrunAgacIsemirleri", "Id", 0, header, timeout, ct);
        if (ProductionRecipeStore.S(header, "No") == "")
            await SqlRecordWriter.Write(connection, t, "UrunAgacIsemirleri", "Id", id, new() { ["No"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture) }, timeout, ct);
        int treeId = ProductionRecipeStore.I(tree, "Id");
        decimal treeQuantity = ProductionRecipeStore.N(tree, "AnaMiktar") is var q and not 0 ? q : ProductionRecipeStore.N(tree, "Miktar");
        if (treeQuantity == 0) throw new Allevik.Platform.Application.CardRuleException("Ana miktarı sıfır olan ürün ağacından iş emri açılamaz.", 409);
        decimal scale = ProductionRecipeStore.N(header, "AnaMiktari") / treeQuantity;
        var lines = await SqlRowReader.Read(connection, t, "SELECT * FROM dbo.UrunAgaciDetaylari WITH(HOLDLOCK) WHERE AgacId=@id ORDER BY Sira,Id", timeout, ct, ("@id", treeId));
        var lineColumns = await Columns("UrunAgacIsemirDetaylari", t, ct);
        foreach (var line in lines)
        {
            if (ProductionRecipeStore.I(line, "MalzemeId") > 0) await checkMaterial(ProductionRecipeStore.I(line, "MalzemeId"));
            var row = Copy(line, lineColumns);
            row["UrunAgaciIsEmriId"] = id; row["UrunAgaciId"] = treeId; row["SirketKodu"] = context.Company;
            foreach (var field in new[] { "BrutMiktar", "NetMiktar", "FireMiktar" }) if (row.ContainsKey(field)) row[field] = ProductionRecipeStore.N(line, field) * scale;
            await SqlRecordWriter.Write(connection, t, "UrunAgacIsemirDetaylari", "Id", 0, Known(row, lineColumns), timeout, ct);
        }
        if (!operations) return id;
        var steps = await SqlRowReader.Read(connection, t, "SELECT * FROM dbo.UrunAgacOperasyonlari WITH(HOLDLOCK) WHERE [Agacıd]=@id ORDER BY SiraNo,Id", timeout, ct, ("@id", treeId));
        var stepColumns = await Columns("UrunAgacIsemirleriOperasyonlari", t, ct);
        foreach (var step in steps)
        {
            var row = Copy(step, stepColumns);
            row["UrunAgaciIsEmriId"] = id; row["UrunAgaciId"] = treeId; row["SirketKodu"] = context.Company;
            // Unit minutes times the order's base quantity, so 2.5 minutes for 40 gives 100.
            row["IslemSuresiDk"] = ProductionRecipeStore.N(step, "BirimIslemSuresiDk") * ProductionRecipeStore.N(header, "AnaMiktari");
            await SqlRecordWriter.Write(connection, t, "UrunAgacIsemirleriOperasyonlari", "Id", 0, Known(row, stepColumns), timeout, ct);
        }
        return id;
    }

    async Task<HashSet<string>> Columns(string table, SqlTransaction t, CancellationToken ct) =>
        (await SqlRecordSchema.Read(connection, t, table, timeout, ct)).Where(c => c["identityColumn"] is not true && c["generated"] is not true)
            .Select(c => Convert.ToString(c["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);

    static Dictionary<string, object?> Copy(Dictionary<string, object?> source, HashSet<string> columns) =>
        source.Where(p => columns.Contains(p.Key) && p.Key is not ("Id" or "AgacId" or "Agacıd")).ToDictionary(p => p.Key, p => p.Value is DBNull ? null : p.Value);

    static Dictionary<string, object?> Known(Dictionary<string, object?> row, HashSet<string> columns) =>
        row.Where(p => columns.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
}
