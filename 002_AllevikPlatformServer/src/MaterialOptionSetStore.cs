/*
 * Reads and changes one company's feature option sets on a connection and transaction owned by the
 * caller. Graph loads a set with its features and values under update locks, Version reduces that
 * graph to one text, and Current rejects a change with 409 when the caller's text no longer
 * matches. Each write path runs Current before writing: SaveGroup for an existing set,
 * SaveFeature, Copy and Delete. Rows adds the company to every query, writes go through
 * SqlRecordWriter, and each change ends with Log.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A feature of an option set and its values, saved against the set's Version.</summary>
internal sealed record MaterialOptionFeatureInput(int Id, string Name, string Version, string Scope, MaterialOptionValueInput[] Values);

/// <summary>A value of a feature: its name, extra price (text, invariant decimal), currency and whether it is the default.</summary>
internal sealed record MaterialOptionValueInput(string Name, string Price, bool Default, int Currency = MaterialOptionSetRules.DefaultCurrency);

/// <summary>The version of the set a copy or delete was previewed at, with the screen's scope.</summary>
internal sealed record MaterialOptionVersion(string Version, string Scope);

/// <summary>
/// The material feature option sets (program 1-1-15) of one company: a set
/// (dbo.OzellikOpsiyonSetleri) holds features (dbo.OzellikOpsiyonSetOzellikleri), each with its
/// values (dbo.OzellikOpsiyonSetDegerleri). Every change runs in the caller's transaction, checks
/// the set's version and is logged; a set used by a material card (Malzemeler.OzellikOpsiyonSetId)
/// cannot be deleted.
/// </summary>
internal sealed class MaterialOptionSetStore(SqlConnection connection, SqlTransaction transaction, string? company, int userId, string userName,
    int timeout, CancellationToken ct)
{
    Task<List<Dictionary<string, object?>>> Rows(string sql, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, transaction, sql, timeout, ct, [.. args, ("@company", company)]);

    /// <summary>
    /// Counts each set's features and the material cards of the same company that use it; ordering
    /// by name and then Id keeps sets with equal names in a stable order.
    /// </summary>
    internal async Task<object> List() => await Rows(
        "SELECT s.Id,s.Adi,(SELECT COUNT(*) FROM dbo.OzellikOpsiyonSetOzellikleri f WHERE f.SetId=s.Id) Ozellikler," +
        "(SELECT COUNT(*) FROM dbo.Malzemeler m WHERE m.OzellikOpsiyonSetId=s.Id AND m.SirketKodu=s.SirketKodu) Malzemeler " +
        "FROM dbo.OzellikOpsiyonSetleri s WHERE s.SirketKodu=@company ORDER BY s.Adi,s.Id");

    async Task<(Dictionary<string, object?> Set, List<Dictionary<string, object?>> Features, List<Dictionary<string, object?>> Values)> Graph(int group)
    {
        // The company filter sits only on the set row, so an unknown id and another company's set
        // both end as access denied. UPDLOCK with HOLDLOCK keeps the rows locked until the
        // transaction ends, so a version computed here still holds when the write that follows
        // runs.
        var set = (await Rows("SELECT * FROM dbo.OzellikOpsiyonSetleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ("@id", group)))
            .SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Features and values are reached through SetId, which the set query has just checked
        // against the company. The fixed ORDER BY makes the same rows always produce the same
        // version.
        var features = await Rows("SELECT * FROM dbo.OzellikOpsiyonSetOzellikleri WITH(UPDLOCK,HOLDLOCK) WHERE SetId=@id ORDER BY Sira,Id", ("@id", group));
        var values = await Rows("SELECT v.* FROM dbo.OzellikOpsiyonSetDegerleri v WITH(UPDLOCK,HOLDLOCK) JOIN dbo.OzellikOpsiyonSetOzellikleri f ON f.Id=v.OzellikId " +
            "WHERE f.SetId=@id ORDER BY v.Sira,v.Id", ("@id", group));
        return (set, features, values);
    }

    /// <summary>
    /// The version covers the set row, its features and their values together, so a change in any
    /// of the three yields a different text.
    /// </summary>
    static string Version((Dictionary<string, object?>, List<Dictionary<string, object?>>, List<Dictionary<string, object?>>) graph) =>
        AccountingVoucherStore.Version(new { graph.Item1, graph.Item2, graph.Item3 });

    async Task<(Dictionary<string, object?>, List<Dictionary<string, object?>>, List<Dictionary<string, object?>>)> Current(int group, string version)
    {
        var graph = await Graph(group);
        // A mismatch means the graph changed after the client read it; the 409 tells the user to
        // reopen the screen and lose nothing silently.
        if (Version(graph) != version) throw new CardRuleException("Özellik opsiyon seti başka bir oturumda değişti. Yeniden açın.", 409);
        return graph;
    }

    /// <summary>
    /// Reads an integer column through Convert.ToInt32; a key that is not in the row throws from
    /// the dictionary indexer.
    /// </summary>
    static int Id(Dictionary<string, object?> row, string key = "Id") => Convert.ToInt32(row[key]);

    /// <summary>
    /// The id logged is the set's or the copy's; the header is prefixed with the screen's title.
    /// </summary>
    Task Log(int id, string header) => ErpBusinessLog.Write(connection, transaction, timeout, company!, userId, userName, 1, 15, id, "Özellik opsiyon seti · " + header, false, ct);

    internal async Task<object> Group(int group)
    {
        // Reads without a version check; the version returned here is what the client must send
        // back with its next change.
        var graph = await Graph(group);
        return new
        {
            set = graph.Set, version = Version(graph),
            features = graph.Features.Select(f => new { feature = f, values = graph.Values.Where(v => Id(v, "OzellikId") == Id(f)).ToArray() })
        };
    }

    internal async Task<object> Editor(int group, int feature)
    {
        var graph = await Graph(group);
        // Feature 0 opens an empty editor with a null row and the values whose OzellikId is 0; a
        // nonzero feature that is not in this set is denied.
        var row = feature == 0 ? null : graph.Features.SingleOrDefault(f => Id(f) == feature) ?? throw new ErpAccessDeniedException();
        return new { set = graph.Set, version = Version(graph), feature = row, values = graph.Values.Where(v => Id(v, "OzellikId") == feature).ToArray() };
    }

    internal async Task<int> SaveGroup(MaterialOptionGroupInput input)
    {
        // The trimmed name goes through MaterialOptionSetRules.GroupName before the 200-character
        // cap is applied.
        var name = MaterialOptionSetRules.GroupName(input.Name?.Trim() ?? "");
        if (name.Length > 200) throw new ArgumentException("Özellik opsiyon grubu başlığı çok uzun.");
        // Only a positive Id is checked against the version; an Id of 0 or below skips the check
        // and reaches the writer as it is.
        if (input.Id > 0) await Current(input.Id, input.Version);
        // The writer returns the id it wrote, which is both logged and returned.
        var id = await SqlRecordWriter.Write(connection, transaction, "OzellikOpsiyonSetleri", "Id", input.Id,
            new() { ["SirketKodu"] = company, ["Adi"] = name }, timeout, ct);
        await Log(id, name);
        return id;
    }

    /// <summary>Saves a feature and replaces its values; only the first value marked default stays default.</summary>
    internal async Task<int> SaveFeature(int group, MaterialOptionFeatureInput input)
    {
        var name = input.Name?.Trim() ?? "";
        // The name must be 1 to 200 characters after trimming. Values must be non-null with at
        // most 1000 entries, and each entry needs a non-blank name of at most 200 characters
        // before trimming and a positive currency. An empty Values array passes and leaves the
        // feature with no values.
        if (name.Length is 0 or > 200 || input.Values is null || input.Values.Length > 1000 || input.Values.Any(v => v is null || string.IsNullOrWhiteSpace(v.Name) || v.Name.Length > 200 || v.Currency <= 0))
            throw new ArgumentException("Özellik adı veya opsiyon değerleri geçersiz.");
        // Argument checks come first, so bad input fails with 400 before any row is read or
        // locked.
        var graph = await Current(group, input.Version);
        // A positive Id must be a feature of this set, so a feature of another set cannot be
        // rewritten through this one.
        if (input.Id > 0 && !graph.Item2.Any(f => Id(f) == input.Id)) throw new ErpAccessDeniedException();
        var id = await SqlRecordWriter.Write(connection, transaction, "OzellikOpsiyonSetOzellikleri", "Id", input.Id,
            new() { ["SetId"] = group, ["Adi"] = name, ["Sira"] = input.Id > 0 ? graph.Item2.First(f => Id(f) == input.Id)["Sira"] : graph.Item2.Count + 1 }, timeout, ct);
        // The feature's old values are all removed and rewritten from the input. The trailing
        // SELECT returns the id as a row, and that row is not used.
        await Rows("DELETE FROM dbo.OzellikOpsiyonSetDegerleri WHERE OzellikId=@id; SELECT @id Id", ("@id", id));
        // The flags are computed once over the whole list and then picked by position i, so they
        // line up with input.Values.
        var defaults = MaterialOptionSetRules.Defaults(input.Values.Select(v => v.Default)).ToArray();
        // Each value is inserted with Id 0 and gets Sira 1..n in input order, its name trimmed and
        // its price converted by MaterialOptionSetRules.Price.
        for (var i = 0; i < input.Values.Length; i++)
            await SqlRecordWriter.Write(connection, transaction, "OzellikOpsiyonSetDegerleri", "Id", 0, new()
            {
                ["OzellikId"] = id, ["Adi"] = input.Values[i].Name.Trim(), ["EkFiyat"] = MaterialOptionSetRules.Price(input.Values[i].Price),
                ["DovizTuru"] = input.Values[i].Currency, ["Varsayilan"] = defaults[i], ["Sira"] = i + 1
            }, timeout, ct);
        // The log goes against the set, under the feature's name, while the method returns the
        // feature's id.
        await Log(group, name);
        return id;
    }

    /// <summary>Copies the set, its features and values under the name "&lt;name&gt; (Kopya)".</summary>
    internal async Task<int> Copy(int group, string version)
    {
        // The source set is only read and locked, not changed.
        var (set, features, values) = await Current(group, version);
        // The copy belongs to the session's company and takes the source's name with " (Kopya)"
        // appended.
        var copy = await SqlRecordWriter.Write(connection, transaction, "OzellikOpsiyonSetleri", "Id", 0,
            new() { ["SirketKodu"] = company, ["Adi"] = Convert.ToString(set["Adi"]) + " (Kopya)" }, timeout, ct);
        foreach (var feature in features)
        {
            // Each feature keeps its Sira. Its values are picked by the source feature's id and
            // written under the new feature's id.
            var id = await SqlRecordWriter.Write(connection, transaction, "OzellikOpsiyonSetOzellikleri", "Id", 0,
                new() { ["SetId"] = copy, ["Adi"] = feature["Adi"], ["Sira"] = feature["Sira"] }, timeout, ct);
            foreach (var value in values.Where(v => Id(v, "OzellikId") == Id(feature)))
                await SqlRecordWriter.Write(connection, transaction, "OzellikOpsiyonSetDegerleri", "Id", 0, new()
                {
                    ["OzellikId"] = id, ["Adi"] = value["Adi"], ["EkFiyat"] = value["EkFiyat"], ["DovizTuru"] = value["DovizTuru"],
                    ["Varsayilan"] = value["Varsayilan"], ["Sira"] = value["Sira"]
                }, timeout, ct);
        }
        // The log goes against the new set's id.
        await Log(copy, "Kopya");
        return copy;
    }

    /// <summary>
    /// Deletes a value (detail above 0), else a feature with its values (feature above 0), else
    /// the whole set; returns the set's new version (empty once the set is gone).
    /// </summary>
    internal async Task<string> Delete(int group, int feature, int detail, string version)
    {
        // The version check and the locks cover all three cases below.
        var (_, features, values) = await Current(group, version);
        if (detail > 0)
        {
            // The detail must match both its own id and the given feature's id within this set, or
            // the delete is denied.
            if (!values.Any(v => Id(v) == detail && Id(v, "OzellikId") == feature)) throw new ErpAccessDeniedException();
            await Rows("DELETE FROM dbo.OzellikOpsiyonSetDegerleri WHERE Id=@id; SELECT @id Id", ("@id", detail));
        }
        else if (feature > 0)
        {
            if (!features.Any(f => Id(f) == feature)) throw new ErpAccessDeniedException();
            // Values go first, so no value row is left pointing at the removed feature.
            await Rows("DELETE FROM dbo.OzellikOpsiyonSetDegerleri WHERE OzellikId=@id; DELETE FROM dbo.OzellikOpsiyonSetOzellikleri WHERE Id=@id; SELECT @id Id", ("@id", feature));
        }
        else
        {
            // A set that any material card of the company still uses is refused with 409 before
            // anything is deleted.
            if ((await Rows("SELECT TOP(1) MalzemeId FROM dbo.Malzemeler WHERE OzellikOpsiyonSetId=@id AND SirketKodu=@company", ("@id", group))).Count > 0)
                throw new CardRuleException("Malzeme kartlarında kullanılan özellik opsiyon seti silinemez.", 409);
            // Deletes values, then features, then the set, children before parents. The set row is
            // filtered by company once more.
            await Rows("DELETE v FROM dbo.OzellikOpsiyonSetDegerleri v JOIN dbo.OzellikOpsiyonSetOzellikleri f ON f.Id=v.OzellikId WHERE f.SetId=@id; " +
                "DELETE FROM dbo.OzellikOpsiyonSetOzellikleri WHERE SetId=@id; DELETE FROM dbo.OzellikOpsiyonSetleri WHERE Id=@id AND SirketKodu=@company; SELECT @id Id", ("@id", group));
            await Log(group, "Sil");
            // With no set left, there is no version to return.
            return "";
        }
        await Log(group, "Sil");
        // The graph is read again inside the same transaction, so the returned version already
        // reflects this delete.
        return Version(await Graph(group));
    }
}
