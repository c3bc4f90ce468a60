/*
 * Reads and writes per-warehouse stock parameters for the company's materials: a negative level
 * flag, a safety stock flag, safety stock and maximum stock. Snapshot reads the targeted
 * materials, all company warehouses and the matching parameter rows under UPDLOCK,HOLDLOCK. It
 * builds one row per warehouse and hashes the raw data into a version string. Apply rebuilds that
 * snapshot in its own transaction and rejects the save with 409 if the client's version differs.
 * It then validates the input and writes each submitted warehouse row with one update-then-insert
 * batch. A positive material id targets that material; any other value targets every material
 * whose Turu is not 5.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record MaterialWarehouseParameterSnapshot(
    MaterialWarehouseParameterRow[] Items, string Version, int Count, string? Name);

internal sealed class SqlMaterialWarehouseParameterStore(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// Every command here uses the configured timeout, but never less than 180 seconds.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction t, string sql,
        CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(c, t, sql, Math.Max(180, settings.CommandTimeoutSeconds), ct, args);

    internal async Task<MaterialWarehouseParameterSnapshot> Snapshot(
        SqlConnection c, SqlTransaction t, CustomerAccess access, int material, CancellationToken ct)
    {
        await using var q = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = Math.Max(180, settings.CommandTimeoutSeconds) };
        var scope = MaterialService.Scope(q, access, "m");
        q.CommandText = "SELECT m.MalzemeId,m.Turu,m.YetkiKodu,m.BolumKodu,m.Adi,m.Kodu FROM dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) WHERE m.SirketKodu=@company AND "
            + (material > 0 ? "m.MalzemeId=@material" : "m.Turu<>5") + " AND " + scope + " ORDER BY m.MalzemeId";
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@material", material);
        var targets = new List<Dictionary<string, object?>>();
        await using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>(); for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = await reader.IsDBNullAsync(i, ct) ? null : reader.GetValue(i);
            targets.Add(row);
        }
        // A single requested material that is absent, outside the company or filtered out by the
        // access scope raises the same access-denied error.
        if (material > 0 && targets.Count != 1) throw new ErpAccessDeniedException();
        var warehouses = await Read(c, t, "SELECT ID,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", ct, ("@company", company));
        var ids = targets.Select(r => Convert.ToInt32(r["MalzemeId"])).ToHashSet();
        var parameters = await Read(c, t, @"SELECT p.Id,p.MalzemeId,p.AmbarId,p.NegatifSeviyeDurumu,p.GuvenliStokDurum,p.GuvenliStok,p.MaxStok
FROM dbo.MalzemeAmbarParametreleri p WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.MalzemeAmbarlari a WITH(UPDLOCK,HOLDLOCK) ON a.ID=p.AmbarId AND a.SirketKodu=@company
WHERE p.MalzemeId=@material OR EXISTS(SELECT 1 FROM dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) WHERE m.MalzemeId=p.MalzemeId AND m.SirketKodu=@company)
ORDER BY p.Id", ct, ("@company", company), ("@material", material));
        // The SQL also returns parameters of company materials outside the access scope; this
        // filter keeps only the requested id and the scoped targets.
        parameters = parameters.Where(r => Convert.ToInt32(r["MalzemeId"]) == material || ids.Contains(Convert.ToInt32(r["MalzemeId"]))).ToList();
        var rows = warehouses.Select(a =>
        {
            var id = Convert.ToInt32(a["ID"]);
            // Parameter rows are ordered by Id, so the lowest-Id row for each warehouse is shown.
            // This is the same row that the single-material update edits.
            var p = parameters.FirstOrDefault(p => Convert.ToInt32(p["AmbarId"]) == id && Convert.ToInt32(p["MalzemeId"]) == material);
            // A missing row or value reads as 0, and 12.5 becomes "12.5" regardless of the current
            // culture.
            string value(string key) => Convert.ToString(p?.GetValueOrDefault(key) ?? decimal.Zero, CultureInfo.InvariantCulture) ?? "";
            return new MaterialWarehouseParameterRow(id, Convert.ToString(a["AmbarKodu"]) ?? "", Convert.ToString(a["Adi"]) ?? "",
                Convert.ToInt32(p?.GetValueOrDefault("NegatifSeviyeDurumu") ?? 0), Convert.ToInt32(p?.GetValueOrDefault("GuvenliStokDurum") ?? 0), value("GuvenliStok"), value("MaxStok"));
        }).ToArray();
        // Any change to a warehouse, target material or parameter row changes this hash, which
        // Apply compares as the version.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { company, material, warehouses, targets, parameters }))));
        return new(rows, digest, targets.Count, material > 0 ? Convert.ToString(targets[0]["Adi"]) + " (" + Convert.ToString(targets[0]["Kodu"]) + ")" : null);
    }

    internal async Task Apply(SqlConnection c, SqlTransaction t, CustomerAccess access, int material,
        MaterialWarehouseParameterSave input, CancellationToken ct)
    {
        var current = await Snapshot(c, t, access, material, ct);
        if (input.Version != current.Version) throw new CardRuleException("Ambarlar, malzemeler veya parametreler değişti. Formu yeniden açın.", 409);
        MaterialWarehouseParameters.Validate(input, current.Items);
        foreach (var row in input.Items)
        {
            await using var q = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = Math.Max(180, settings.CommandTimeoutSeconds) };
            var scope = MaterialService.Scope(q, access, "m");
            var selection = material > 0 ? "m.MalzemeId=@material" : "m.Turu<>5";
            // When material < 0, the inputs are first converted into decimal(28,8) locals. A
            // single material updates only its lowest-Id row per warehouse, while the other modes
            // update every matching row in scope. The insert runs only when some value is
            // non-zero, and only for materials with no row for that warehouse. An all-zero save
            // therefore zeroes existing rows but creates none.
            q.CommandText = $@"{(material < 0 ? "DECLARE @minimum decimal(28,8)=@minimumInput; DECLARE @maximum decimal(28,8)=@maximumInput;" : "")}
UPDATE p SET NegatifSeviyeDurumu=@negative,GuvenliStokDurum=@safe,GuvenliStok=@minimum,MaxStok=@maximum
FROM dbo.MalzemeAmbarParametreleri p JOIN dbo.Malzemeler m ON m.MalzemeId=p.MalzemeId
WHERE p.AmbarId=@warehouse AND m.SirketKodu=@company AND {selection} AND {scope}
{(material > 0 ? "AND p.Id=(SELECT MIN(p2.Id) FROM dbo.MalzemeAmbarParametreleri p2 WHERE p2.MalzemeId=m.MalzemeId AND p2.AmbarId=@warehouse)" : "")};
IF NOT (@negative=0 AND @safe=0 AND @minimum=0 AND @maximum=0)
    INSERT dbo.MalzemeAmbarParametreleri(MalzemeId,AmbarId,NegatifSeviyeDurumu,GuvenliStokDurum,GuvenliStok,MaxStok)
    SELECT m.MalzemeId,@warehouse,@negative,@safe,@minimum,@maximum FROM dbo.Malzemeler m
    WHERE m.SirketKodu=@company AND {selection} AND {scope}
    AND NOT EXISTS(SELECT 1 FROM dbo.MalzemeAmbarParametreleri p WHERE p.MalzemeId=m.MalzemeId AND p.AmbarId=@warehouse);";
            q.Parameters.AddWithValue("@warehouse", row.Id); q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@material", material);
            q.Parameters.AddWithValue("@negative", row.Negative); q.Parameters.AddWithValue("@safe", row.Safe);
            // These names match the locals declared when material < 0, so the SQL body always
            // reads @minimum and @maximum.
            q.Parameters.AddWithValue(material < 0 ? "@minimumInput" : "@minimum", MaterialWarehouseParameters.Amount(row.Minimum));
            q.Parameters.AddWithValue(material < 0 ? "@maximumInput" : "@maximum", MaterialWarehouseParameters.Amount(row.Maximum));
            // SQL Server's arithmetic overflow, error 8115, is reported as a 400 rule error.
            try { await q.ExecuteNonQueryAsync(ct); } catch (SqlException ex) when (ex.Number == 8115) { throw new CardRuleException("Stok miktarı ERP alanının sayısal sınırını aşıyor.", 400); }
        }
    }
}
