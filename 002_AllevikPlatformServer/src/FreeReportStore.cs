/*
 * Lists, reads, saves and deletes the company's free reports and queries, with a query's
 * parameters kept as child rows. Change runs in one serializable transaction: it re-reads the row
 * under update locks through Read, compares the caller's Version, then deletes or writes the
 * fields and parameters, logs the change and commits. Every header lookup is filtered by the
 * context's company. Parameter rows are filtered only by their query id, and they are reached only
 * after that query's header has been found in the company. Field values arrive as JSON and are
 * converted by Value before they are written.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The company's free reports (dbo.SerbestRaporlar) and the queries they read
/// (dbo.SerbestRaporSorgulari, parameters in dbo.SerbestRaporSorguParametreleri). A row of another
/// company answers as if it did not exist.
/// </summary>
internal sealed class FreeReportStore(SqlConnection connection, BankContext context, int timeout)
{
    /// <summary>The form code whose rights guard reports (24-401) and queries (24-402).</summary>
    internal static string Program(bool query) => query ? "24-402" : "24-401";
    /// <summary>
    /// Both kinds share one code path, and the table name is the only SQL that differs between
    /// them.
    /// </summary>
    private static string Table(bool query) => query ? "SerbestRaporSorgulari" : "SerbestRaporlar";
    private const string ParameterTable = "SerbestRaporSorguParametreleri";
    /// <summary>
    /// The fields a client may write to a report; Change refuses any other key, while keys that are
    /// left out are simply not written.
    /// </summary>
    internal static readonly string[] ReportFields = ["Adi", "Aciklama", "RaporGrubu", "RaporTipi", "SorguId", "FilterString", "Simge", "RaporDizayni", "RaporListeDesing", "RaporPivotDesing", "RaporDashBoardDizayni", "RaporExcelDizayni"];
    internal static readonly string[] QueryFields = ["SorguAdi", "Aciklama", "RaporGrubu", "Sorgu", "GuidName"];

    /// <summary>
    /// A Name, Caption or Type that is not a string becomes null, and Deger is read through
    /// Convert.ToString.
    /// </summary>
    internal static ExcelFunctionParameter[] Parameters(IEnumerable<IReadOnlyDictionary<string, object?>> rows) =>
        rows.Select(r => new ExcelFunctionParameter(r.GetValueOrDefault("Name") as string, r.GetValueOrDefault("Caption") as string, r.GetValueOrDefault("Type") as string, Convert.ToString(r.GetValueOrDefault("Deger")))).ToArray();

    /// <summary>
    /// Reports also list RaporTipi and SorguId; queries list only their name, description and
    /// group.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> List(bool query, CancellationToken ct) => SqlRowReader.Read(connection, null,
        "SELECT " + (query ? "Id,SorguAdi,Aciklama,RaporGrubu" : "Id,Adi,Aciklama,RaporGrubu,RaporTipi,SorguId") + " FROM dbo." + Table(query) + " WHERE SirketKodu=@company ORDER BY Id",
        timeout, ct, ("@company", context.Company));

    /// <summary>The queries a report can be built on.</summary>
    internal Task<List<Dictionary<string, object?>>> QueryOptions(CancellationToken ct) => SqlRowReader.Read(connection, null,
        "SELECT Id,SorguAdi,RaporGrubu FROM dbo.SerbestRaporSorgulari WHERE SirketKodu=@company ORDER BY SorguAdi,Id", timeout, ct, ("@company", context.Company));

    /// <summary>
    /// Inside a transaction the rows stay locked until commit, so the version compared there is the
    /// one written. Parameters are the query's parameter rows (none for a report).
    /// </summary>
    internal async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Parameters, string Version)> Read(bool query, int id, SqlTransaction? tx, CancellationToken ct)
    {
        // The locks are taken only inside a transaction, and they hold the header and parameter
        // rows until commit so that no other writer can change them between the version check and
        // the write.
        var hint = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        // A missing id and a row of another company both end here, so the caller cannot tell them
        // apart.
        var header = (await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo." + Table(query) + hint + " WHERE Id=@id AND SirketKodu=@company", timeout, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        // Reports have no parameter rows, so the parameter table is queried only for a query.
        var parameters = query ? await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo." + ParameterTable + hint + " WHERE SorguId=@id ORDER BY Id", timeout, ct, ("@id", id)) : [];
        // The version is taken over a copy of the header with the parameter rows' versions joined
        // under "__parameters", so editing only a parameter still changes it; the returned header
        // does not carry that key.
        return (header, parameters, CardRecordValues.Version(new Dictionary<string, object?>(header) { ["__parameters"] = string.Join('|', parameters.Select(CardRecordValues.Version)) }));
    }

    internal async Task<int> Change(bool query, FreeReportChange input, bool delete, CancellationToken ct)
    {
        // A negative id is always refused, and a delete also needs a real id; a save with id 0
        // inserts.
        if (input.Id < 0 || delete && input.Id == 0) throw new ArgumentException("Kayıt seçin.");
        // Disposing the transaction without a commit rolls it back, so any exception below undoes
        // every write made in it.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // A null Version on an existing row is also a mismatch, and a row of another company is
        // refused by Read before any comparison.
        if (input.Id > 0 && (await Read(query, input.Id, tx, ct)).Version != input.Version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.", 409);
        var id = input.Id;
        if (delete)
        {
            // A query still used by a report stays.
            if (query && (await SqlRowReader.Read(connection, tx, "SELECT TOP(1) Id FROM dbo.SerbestRaporlar WHERE SorguId=@id AND SirketKodu=@company", timeout, ct, ("@id", id), ("@company", context.Company))).Count > 0)
                throw new CardRuleException("Sorgu bir raporda kullanılıyor; önce raporu değiştirin.", 409);
            // The query's parameter rows are deleted before the query row, so none are left
            // behind.
            if (query) await Execute("DELETE dbo." + ParameterTable + " WHERE SorguId=@id", id, tx, ct);
            await Execute("DELETE dbo." + Table(query) + " WHERE Id=@id AND SirketKodu=@company", id, tx, ct);
        }
        else
        {
            var fields = query ? QueryFields : ReportFields;
            // A save without Values is refused even when only Parameters were sent.
            if (input.Values is null || input.Values.Keys.Any(k => !fields.Contains(k))) throw new ArgumentException("Kayıt alanları geçersiz.");
            var values = input.Values.ToDictionary(p => p.Key, p => Value(p.Key, p.Value));
            // A report pointing at a query by an int SorguId must find that query in the same
            // company, and the read locks it so it cannot be deleted before this commit.
            if (!query && values.GetValueOrDefault("SorguId") is int source) await Read(true, source, tx, ct);
            // On an insert this returns the new id, which SaveParameters and the log then use.
            id = await SaveRow(query, id, values, tx, ct);
            // Null Parameters leave the stored list as it is, while an empty array clears it.
            if (query && input.Parameters is not null) await SaveParameters(id, input.Parameters, tx, ct);
        }
        // The insert flag is set only for a save that began with id 0, and the module and program
        // numbers match the rights codes in Program.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 24, query ? 402 : 401, id, (query ? "Serbest rapor sorgusu" : "Serbest rapor") + (delete ? " silindi" : " kaydedildi"), !delete && input.Id == 0, ct);
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>Id 0 inserts under the session's company; the saved id is returned.</summary>
    internal async Task<int> SaveRow(bool query, int id, Dictionary<string, object?> values, SqlTransaction tx, CancellationToken ct)
    {
        // SorguGuidName can arrive from an XML package but is never written as a column; the
        // filter also copies the dictionary, so the caller's copy is not changed.
        values = values.Where(p => p.Key != "SorguGuidName").ToDictionary(p => p.Key, p => p.Value);
        // The company is set only on insert; an update keeps the row's stored company, which Read
        // has already matched.
        if (id == 0) values["SirketKodu"] = context.Company;
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, Table(query), timeout, ct), values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, Table(query), "Id", id, values, timeout, ct);
    }

    /// <summary>The list replaces the stored parameters; names are unique regardless of case.</summary>
    internal async Task SaveParameters(int id, ExcelFunctionParameter[] parameters, SqlTransaction tx, CancellationToken ct)
    {
        var named = parameters.Where(p => !string.IsNullOrEmpty(p.Name)).ToArray();
        // A list with more than 500 named parameters, or with names such as "Tarih" and "TARIH",
        // is refused before anything is deleted.
        if (named.Length > 500 || named.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new ArgumentException("Parametre listesi geçersiz.");
        // Deleting every row and then inserting the named ones replaces the list, so parameter ids
        // change on each save.
        await Execute("DELETE dbo." + ParameterTable + " WHERE SorguId=@id", id, tx, ct);
        foreach (var p in named)
        {
            var values = new Dictionary<string, object?> { ["SorguId"] = id, ["Name"] = p.Name, ["Caption"] = p.Caption, ["Type"] = p.Type, ["Deger"] = p.Deger };
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, ParameterTable, timeout, ct), values, true);
            await SqlRecordWriter.Write(connection, tx, ParameterTable, "Id", 0, values, timeout, ct);
        }
    }

    /// <summary>The company's query carrying this GuidName; none answers 400.</summary>
    internal async Task<int> QueryGuid(string? guidName, SqlTransaction tx, CancellationToken ct) =>
        string.IsNullOrEmpty(guidName) ? throw new ArgumentException("Raporun sorgusu pakette yok.")
        : (await SqlRowReader.Read(connection, tx, "SELECT Id FROM dbo.SerbestRaporSorgulari WHERE SirketKodu=@company AND GuidName=@guid", timeout, ct, ("@company", context.Company), ("@guid", guidName))).Select(r => Convert.ToInt32(r["Id"])).FirstOrDefault() is > 0 and var id
            ? id : throw new ArgumentException("Raporun sorgusu bulunamadı: " + guidName);

    /// <summary>Designs and the icon travel as base64 text.</summary>
    private static object? Value(string key, JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String when key is "Simge" || key.StartsWith("Rapor", StringComparison.Ordinal) && key is not ("RaporGrubu" or "RaporTipi") => value.TryGetBytesFromBase64(out var bytes) ? bytes : throw new ArgumentException("Tasarım verisi geçersiz."),
        JsonValueKind.Number => value.TryGetInt32(out var number) ? number : value.GetDecimal(),
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        _ => value.ToString()
    };

    private async Task Execute(string sql, int id, SqlTransaction tx, CancellationToken ct)
    {
        await using var q = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", context.Company);
        await q.ExecuteNonQueryAsync(ct);
    }
}
