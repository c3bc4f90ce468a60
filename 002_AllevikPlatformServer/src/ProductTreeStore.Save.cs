/*
 * Serves the product tree screen: material lookups, option lists for its editor and the
 * transactional save of a tree header with its lines and operations. Save runs every step inside
 * one serializable transaction and checks stored versions so stale edits are refused. It merges
 * the posted header over the stored one and resolves the unit and quantity. It then checks
 * references and numbering before writing the header, lines, operations and a business log entry,
 * in that order. Lookup and Options only read and share the connection, timeout and company
 * context with Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore
{
    internal async Task<object> Lookup(string kind, string search, CancellationToken ct, int tree = 0, int line = 0)
    {
        var inactive = false;
        // Inactive materials are allowed only when a tree is given, and then either for any kind
        // other than "materials" or when the line id already exists on that tree; && binds tighter
        // than ||.
        if (tree > 0)
        {
            var parent = await Raw(tree, null, ct);
            inactive = kind != "materials" || line > 0 && parent.Lines.Any(r => I(r, "Id") == line);
        }
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        await using var q = new SqlCommand("", connection) { CommandTimeout = timeout };
        // Scope may add its own parameters to q, so it must run before the text and the other
        // parameters are set.
        var scope = MaterialService.Scope(q, context.Access, "m");
        string filter = kind == "route-materials" ? "NOT IN(4,5,6)" : "IN(" + string.Join(',', ProductTrees.MaterialTypes(kind)) + ")";
        // TOP(101) fetches one row past the page so that more can be reported without a count
        // query; an empty search matches every row through @s=''.
        q.CommandText = $"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka,m.Brm1,m.Brm2,m.Brm3,m.Brm4,m.Brm2Carpan,m.Brm3Carpan,m.Brm4Carpan FROM dbo.Malzemeler m WHERE m.SirketKodu=@c AND {scope} AND (@inactive=1 OR m.Aktif=1) AND m.Turu {filter} AND (@s='' OR CHARINDEX(@s,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu";
        q.Parameters.AddWithValue("@c", context.Company); q.Parameters.AddWithValue("@s", search); q.Parameters.AddWithValue("@inactive", inactive);
        var rows = await MaterialService.Read(q, ct);
        foreach (var row in rows) row["units"] = InvoiceUnits.Read(row);
        // With 101 rows read, only 100 are sent and more is true.
        return new { data = rows.Take(100), more = rows.Count > 100 };
    }

    /// <summary>
    /// Only an explicit false in the policy turns these off; a missing entry or a non-bool value
    /// counts as true.
    /// </summary>
    internal bool ShowClassTree => (context.Policy?.GetValueOrDefault("TreeShowClasses") as bool?) != false;
    internal bool CategoryMode => (context.Policy?.GetValueOrDefault("TreeCategoryMode") as bool?) != false;

    private async Task<object> Classes(CancellationToken ct)
    {
        await using var q = new SqlCommand("", connection) { CommandTimeout = timeout };
        string scope = MaterialService.Scope(q, context.Access, "m");
        // Type 5 rows form the class tree, and the parent column links each class to the one above
        // it.
        q.CommandText = "SELECT m.MalzemeId id,m.MalzemeSinifId parent,m.Kodu code,m.Adi name FROM dbo.Malzemeler m WHERE m.SirketKodu=@c AND m.Turu=5 AND " + scope + " ORDER BY m.Kodu";
        q.Parameters.AddWithValue("@c", context.Company);
        return await MaterialService.Read(q, ct);
    }

    internal async Task<object> Options(CancellationToken ct)
    {
        // The lists load one after another on the same connection; operations and machines also
        // include rows with no company.
        var classes = await Classes(ct);
        var areas = await Rows(null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu", ct, ("@c", context.Company));
        var stations = await Rows(null, "SELECT Id id,Kod code,Adi name,Aktif FROM dbo.IsIstasyonlari WHERE SirketKodu=@c ORDER BY Kod", ct, ("@c", context.Company));
        var operations = await Rows(null, "SELECT Id id,No code,Adi name FROM dbo.UretimOperasyonlari WHERE SirketKodu=@c OR SirketKodu IS NULL ORDER BY No", ct, ("@c", context.Company));
        var machines = await Rows(null, "SELECT Id id,Kodu code,Adi name FROM dbo.Makineler WHERE SirketKodu=@c OR SirketKodu IS NULL ORDER BY Kodu", ct, ("@c", context.Company));
        var qualityControl = await Rows(null, "SELECT Id id,Aciklama name FROM dbo.UretimKaliteKontrolKriterleri WHERE SirketKodu=@c ORDER BY Id", ct, ("@c", context.Company));
        return new { classes, areas, stations, operations, machines, qualityControl };
    }
    /// <summary>
    /// The schema is read inside the transaction and validated as an insert when id is 0; Save uses
    /// the returned int as the tree id.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, t, table, "Id", id, values, timeout, ct);
    }
    private async Task Execute(SqlTransaction t, string sql, CancellationToken ct, params (string, object?)[] args)
    {
        await using var q = new SqlCommand(sql, connection, t) { CommandTimeout = timeout };
        // Null arguments become DBNull so the parameter is sent as SQL NULL.
        foreach (var (n, v) in args) q.Parameters.AddWithValue(n, v ?? DBNull.Value);
        _ = await q.ExecuteNonQueryAsync(ct);
    }
    private async Task Ref(SqlTransaction t, string table, string key, object? id, CancellationToken ct)
    {
        // A null, empty or "0" reference means none chosen and passes without a lookup.
        if (id is null || Convert.ToString(id, CultureInfo.InvariantCulture) is "" or "0") return;
        // HOLDLOCK keeps the referenced row locked until commit, and the row must belong to the
        // company or be shared; anything but exactly one match is refused.
        var rows = await Rows(t, $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND (SirketKodu=@c OR SirketKodu IS NULL)", ct, ("@id", id), ("@c", context.Company));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// The flags passed are insert when the action is "Ekle" and delete when it is "Sil"; the card
    /// shows the tree's number, name and description.
    /// </summary>
    private async Task Audit(SqlTransaction t, int id, Dictionary<string, object?> h, string action, CancellationToken ct) => await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 3, 1, id, "Ürün Ağacı · " + action, action == "Ekle", ct, action == "Sil", null, ErpBusinessLog.Card(h.GetValueOrDefault("No"), h.GetValueOrDefault("Adi"), h.GetValueOrDefault("Aciklama")));
    /// <summary>
    /// For example, old {No:"5",Adi:"A"} and changes {Adi:"B"} give {No:"5",Adi:"B"}; the old
    /// dictionary itself is left unchanged.
    /// </summary>
    private static Dictionary<string, object?> Merge(Dictionary<string, object?>? old, Dictionary<string, object?> changes)
    { var r = old is null ? [] : new Dictionary<string, object?>(old); foreach (var pair in changes) r[pair.Key] = pair.Value; return r; }
    /// <summary>
    /// Keys missing from the row stay missing, so a write touches only the columns that were
    /// posted.
    /// </summary>
    private static Dictionary<string, object?> Fields(Dictionary<string, object?> row, ProductionField[] fields) =>
        fields.Where(f => row.ContainsKey(f.Field)).ToDictionary(f => f.Field, f => row[f.Field]);

    internal async Task<object> Save(ProductTreeWrite input, CancellationToken ct)
    {
        if (input.Mode is not ("standard" or "route" or "operations")) throw new ArgumentException("Ürün ağacı modu geçersiz.");
        if (input.Header is null || input.Id < 0) throw new ArgumentException("Ürün ağacı kaydı geçersiz.");
        // Serializable isolation makes the version checks, number lookups and writes act as one
        // unit.
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var source = input.CopyFrom is null ? null : await Raw(input.CopyFrom.Id, t, ct);
            // Copying is allowed only into a new tree, and only while the source still has the
            // version the client saw.
            if (source is not null && (input.Id != 0 || SectoralDefinitionStore.Version(source) != input.CopyFrom!.Version)) throw new CardRuleException("Kopya kaynak ağacı değişti. Yeniden açın.");
            var old = input.Id > 0 ? await Raw(input.Id, t, ct) : null;
            // Optimistic concurrency: the stored version must match the one the client opened.
            if (old is not null && SectoralDefinitionStore.Version(old) != input.Version) throw new CardRuleException("Ürün ağacı değişti. Yeniden açın.");
            if (input.Mode == "operations")
            {
                // Operations mode edits only the operations of an existing tree, so lines and a
                // copy source are rejected.
                if (old is null || input.Lines is not null || input.CopyFrom is not null) throw new ArgumentException("Operasyonlar için kayıtlı ürün ağacı seçin.");
                await SaveOperations(t, input.Id, input.Operations, old.Operations, ct, input.ConfirmLinkedDelete);
                // Only the modifier columns are written, which stamps the header without changing
                // its content.
                await Write(t, "UrunAgaclari", input.Id, new() { ["Degistiren"] = context.Login, ["DegistirenAdiSoyadi"] = context.Name + " · Web App", ["DegistirmeTarihi"] = DateTime.Now }, ct);
                await Audit(t, input.Id, old.Header, "Operasyonları Düzenle", ct);
                await t.CommitAsync(ct);
                return new { id = input.Id };
            }
            var h = Merge(old?.Header, ProductionDefinitions.Parse(ProductTrees.Header, input.Header));
            int mid = I(h, "AnaMalzemeId"); var main = await Material(mid, t, ct);
            // The product type is checked only for a new tree or when the main material changes,
            // so existing trees keep working after a type change.
            if (old is null || I(old.Header, "AnaMalzemeId") != mid)
            {
                if (!ProductTrees.AllowsMaterial("products", I(main, "Turu"))) throw new ArgumentException("Ana ürün türünü kontrol edin.");
            }
            if (old is null) { if (main.GetValueOrDefault("Aktif") is not true) throw new ArgumentException("Ana ürün kullanıma kapalı."); }
            // A sequence of 0 defaults to 1, and a missing factor is passed as null for Resolve to
            // fill in.
            var unit = InvoiceUnits.Resolve(main, new(0, mid, S(h, "Birim"), N(h, "Miktar"), 0, 0, [], "", I(h, "BirimSira") == 0 ? 1 : I(h, "BirimSira"), h.GetValueOrDefault("BirimCarpan") is null ? null : N(h, "BirimCarpan")));
            h["Birim"] = unit.Name; h["BirimSira"] = unit.Sequence; h["BirimCarpan"] = unit.Factor;
            // For example, Miktar 2 with unit factor 12 gives AnaMiktar 24.
            h["AnaMiktar"] = N(h, "Miktar") * unit.Factor;
            if (input.Mode == "standard" || old is null) h["BaslangicTarihi"] = h.GetValueOrDefault("Tarih");
            await Ref(t, "MalzemeAmbarlari", "ID", h.GetValueOrDefault("AmbarId"), ct);
            // This runs after Ref, so a nonzero warehouse id has already been checked to exist.
            if (I(h, "AmbarId") == 0) throw new ArgumentException("Ambar seçin.");
            await Ref(t, "UretimKaliteKontrolKriterleri", "Id", h.GetValueOrDefault("SonUrunKaliteKontrolSetiId"), ct);
            if (old is null)
            {
                h["SirketKodu"] = context.Company;
                // The department comes from the policy, then from the user's first department,
                // then an empty string.
                h["BolumKodu"] = context.Policy?.GetValueOrDefault("TreeDepartment") ?? context.Access.Departments.FirstOrDefault() ?? "";
                h["Ekleyen"] = context.Login;
                h["EkleyenAdiSoyadi"] = context.Name + " · Web App";
                h["EklemeTarihi"] = DateTime.Now;
                // TryAdd keeps any values the client sent for these flags.
                h.TryAdd("Aktif", true); h.TryAdd("Taslak", false); h.TryAdd("Onaylandi", false);
            }
            else
            {
                h["Degistiren"] = context.Login;
                h["DegistirenAdiSoyadi"] = context.Name + " · Web App";
                h["DegistirmeTarihi"] = DateTime.Now;
            }
            if (string.IsNullOrWhiteSpace(S(h, "No")))
                h["No"] = (await Rows(t, "SELECT ISNULL(MAX(Id),0)+1 n FROM dbo.UrunAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c", ct, ("@c", context.Company)))[0]["n"]!.ToString();
            // Excluding input.Id lets a tree keep its own number; for a new tree the id is 0, so
            // every row counts.
            if ((await Rows(t, "SELECT Id FROM dbo.UrunAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@n AND Id<>@id", ct, ("@c", context.Company), ("@n", S(h, "No")), ("@id", input.Id))).Count > 0)
                throw new CardRuleException("Bu numaralı ürün ağacı mevcut.");
            // Names must be unique only for new trees that are not copies.
            if (old is null && source is null && (await Rows(t, "SELECT Id FROM dbo.UrunAgaclari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND Adi=@n", ct, ("@c", context.Company), ("@n", S(h, "Adi")))).Count > 0)
                throw new CardRuleException("Bu isimli ürün ağacı mevcut.");
            var header = Fields(h, ProductTrees.Header);
            // These system columns are copied in whenever h holds them, alongside the header
            // fields that Fields kept.
            foreach (string f in new[] { "SirketKodu", "BolumKodu", "Ekleyen", "EkleyenAdiSoyadi", "EklemeTarihi", "Degistiren", "DegistirenAdiSoyadi", "DegistirmeTarihi", "AnaMiktar", "BaslangicTarihi", "Onaylandi" })
                if (h.ContainsKey(f)) header[f] = h[f];
            int id = await Write(t, "UrunAgaclari", input.Id, header, ct);
            // The id returned by Write is used here, so a new tree's lines point to its new row;
            // the source lines are passed along for a copy.
            await SaveLines(t, id, input.Lines, old?.Lines ?? [], ct, source?.Lines, input.ConfirmLinkedDelete, input.AllowDuplicateLines, old is not null, input.Mode);
            await SaveOperations(t, id, input.Operations, old?.Operations ?? [], ct, input.ConfirmLinkedDelete);
            await Audit(t, id, h, old is null ? "Ekle" : "Düzenle", ct);
            await t.CommitAsync(ct);
            return new { id };
        }
        catch { await t.RollbackAsync(CancellationToken.None); throw; }
    }
}
