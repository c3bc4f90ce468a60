/*
 * Reads customer cards and their branches as map points, loads or locks one card or branch, saves
 * new coordinates and reads a customer's risk totals, all filtered by a CustomerAccess scope.
 * Every query goes through Read, which turns rows into column-name dictionaries, and Point, which
 * turns such a dictionary into a CustomerMapPoint. CardScope adds its parameters to the same
 * command whose SQL embeds the returned predicate, so that command must be reused for each
 * statement that embeds it.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class CustomerMapStore(SqlConnection connection, string company, int timeout)
{
    /// <summary>
    /// Both column lists use the same aliases so Point can read either kind of row; a card row
    /// reports BranchId 0 and a branch row reports Type 0.
    /// </summary>
    const string CardFields =
        "CAR.CariId Id,CAR.CariId CustomerId,0 BranchId,CAR.Kodu Code,CAR.Adi Name," +
        "CAR.Adres Address,CAR.Il City,CAR.Ilce District,CAR.KonumLatitude Latitude," +
        "CAR.KonumLongitude Longitude,CAR.Turu Type,CAR.Aktif Active,CAR.YetkiKodu,CAR.BolumKodu";
    const string BranchFields =
        "s.CariSubeId Id,s.CariId CustomerId,s.CariSubeId BranchId,s.Kodu Code,s.Adi Name," +
        "s.Adres Address,s.Il City,s.Ilce District,s.KonumLatitude Latitude," +
        "s.KonumLongitude Longitude,0 Type,s.Aktif Active";

    /// <summary>
    /// A missing or null Active value counts as active, because only a stored false fails the
    /// is-not-false test.
    /// </summary>
    static CustomerMapPoint Point(Dictionary<string, object?> r) =>
        new(
            Convert.ToInt32(r["CustomerId"]), Convert.ToInt32(r["BranchId"]),
            Text(r, "Code"), Text(r, "Name"), Text(r, "Address"), Text(r, "City"),
            Text(r, "District"), Number(r, "Latitude"), Number(r, "Longitude"),
            Convert.ToInt32(r["Type"]), r.GetValueOrDefault("Active") is not false,
            CardRecordValues.Version(r));

    internal static string CardScope(SqlCommand q, CustomerAccess access)
    {
        var sql = MaterialService.Scope(q, access, "CAR");
        if (!access.Unrestricted && access.HiddenTypes.Count > 0) {
            // The projection is lazy, so the parameters are added only when string.Join enumerates
            // it below.
            var names = access.HiddenTypes.Select((value, index) =>
            {
                var name = "@hidden" + index.ToString();
                q.Parameters.AddWithValue(name, value);
                return name;
            });
            sql += " AND CAR.Turu NOT IN(" + string.Join(',', names) + ")";
        }
        return sql;
    }

    /// <summary>
    /// Materialises every row, with database nulls turned into null, so the reader is closed before
    /// the next statement runs on the same command.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Read(SqlCommand q, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        using var reader = await q.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) {
            var item = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
                item[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(item);
        }
        return rows;
    }

    /// <summary>
    /// Customer 0 lists every card in scope; any other value limits both queries to that one card.
    /// </summary>
    internal async Task<CustomerMapRow[]> List(CustomerAccess access, string search, int customer, CancellationToken ct)
    {
        // One serializable transaction covers both reads so cards and branches form a consistent
        // set; the cast is needed because the async begin call returns the base transaction type.
        await using var tx = await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        using var q = new SqlCommand
        {
            Connection = connection,
            Transaction = (SqlTransaction)tx,
            CommandTimeout = timeout
        };
        q.Parameters.AddWithValue("@company", company);
        q.Parameters.AddWithValue("@customer", customer);
        var scope = CardScope(q, access);
        // Reading one row past the limit reveals an overflow: 20,001 rows returned means more than
        // 20,000 exist, and the request fails with 409 instead of showing a truncated map.
        q.CommandText =
            $"SELECT TOP(20001) {CardFields} FROM dbo.Cariler CAR " +
            $"WHERE CAR.SirketKodu=@company AND (@customer=0 OR CAR.CariId=@customer) AND ({scope}) " +
            "ORDER BY CAR.Kodu,CAR.CariId";
        var cards = await Read(q, ct);
        if (cards.Count > 20000)
            throw new CardRuleException("Harita 20.000 cari sınırını aşıyor; kısmi liste gösterilmedi.", 409);
        var points = cards.Select(Point).ToList();
        // Reuses the command and its parameters; the join exposes the parent card as CAR, so the
        // same scope string filters branches by their card.
        q.CommandText =
            $"SELECT TOP(50001) {BranchFields} FROM dbo.CariSube s " +
            "JOIN dbo.Cariler CAR ON CAR.CariId=s.CariId AND CAR.SirketKodu=s.SirketKodu " +
            $"WHERE s.SirketKodu=@company AND (@customer=0 OR CAR.CariId=@customer) AND ({scope}) " +
            "ORDER BY s.Adi,s.Kodu,s.CariSubeId";
        var branches = await Read(q, ct);
        if (branches.Count > 50000)
            throw new CardRuleException("Harita 50.000 şube sınırını aşıyor; kısmi liste gösterilmedi.", 409);
        points.AddRange(branches.Select(Point));
        await tx.CommitAsync(ct);
        return CustomerMapRules.Tree(points, search);
    }


    /// <summary>
    /// With a transaction the reads take update and hold locks that last until it ends; without one
    /// they are plain reads.
    /// </summary>
    internal async Task<Dictionary<string, object?>> ReadLocation(
        int customer, int branch, CustomerAccess access, SqlTransaction? tx, CancellationToken ct)
    {
        // Branch 0 selects the card itself; a negative branch or non-positive customer is rejected
        // before any query.
        if (customer <= 0 || branch < 0)
            throw new ArgumentException("Geçerli cari/şube seçin.");
        using var q = new SqlCommand
        {
            Connection = connection, Transaction = tx, CommandTimeout = timeout
        };
        q.Parameters.AddWithValue("@company", company);
        q.Parameters.AddWithValue("@customer", customer);
        var scope = CardScope(q, access);
        q.CommandText =
            $"SELECT {CardFields} FROM dbo.Cariler CAR {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} " +
            $"WHERE CAR.SirketKodu=@company AND CAR.CariId=@customer AND ({scope})";
        // A card that is absent or outside the scope gives the same access-denied error, and
        // SingleOrDefault throws if more than one row matches.
        var card = (await Read(q, ct)).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if (branch == 0)
            return card;
        // The branch query has no scope filter of its own; it runs only after the card read above
        // has passed the scope check.
        q.Parameters.AddWithValue("@branch", branch);
        q.CommandText =
            $"SELECT {BranchFields} FROM dbo.CariSube s {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} " +
            "WHERE s.SirketKodu=@company AND s.CariId=@customer AND s.CariSubeId=@branch";
        return (await Read(q, ct)).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
    }

    internal async Task<object> Location(int customer, int branch, CustomerAccess access, CancellationToken ct) =>
        Point(await ReadLocation(customer, branch, access, null, ct));

    internal async Task Save(
        CustomerMapLocationSave input, CustomerAccess access, int user, string name, CancellationToken ct)
    {
        CustomerMapRules.Coordinates(input.Latitude, input.Longitude);
        await using var tx = await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        // The row is locked before the version compare, so the compare and the write see the same
        // data; a mismatch means another change landed since the client read it.
        var current = await ReadLocation(input.CustomerId, input.BranchId, access, (SqlTransaction)tx, ct);
        if (CardRecordValues.Version(current) != input.Version)
            throw new CardRuleException(
                "Konum veya adres başka bir işlemde değişti. Listeyi yenileyin.", 409);
        // BranchId 7 writes CariSube keyed by CariSubeId 7, while BranchId 0 writes Cariler keyed
        // by CariId.
        var table = input.BranchId > 0 ? "CariSube" : "Cariler";
        var schema = await SqlRecordSchema.Read(connection, (SqlTransaction)tx, table, timeout, ct);
        var values = new Dictionary<string, object?>
        {
            ["KonumLatitude"] = input.Latitude,
            ["KonumLongitude"] = input.Longitude
        };
        // Editor columns are added only when the table schema has them, so a table without those
        // columns still accepts the write.
        foreach (var mutable in new Dictionary<string, object?>
        {
            ["DuzeltenKullaniciId"] = user,
            ["DuzeltenKullaniciAdiSoyadi"] = name + " · Web App",
            ["DuzeltmeZamani"] = DateTime.Now
        })
            if (schema.Any(c => Convert.ToString(c["name"]) == mutable.Key))
                values[mutable.Key] = mutable.Value;
        SqlRecordSchema.Validate(schema, values);
        await SqlRecordWriter.Write(
            connection, (SqlTransaction)tx, table, input.BranchId > 0 ? "CariSubeId" : "CariId",
            input.BranchId > 0 ? input.BranchId : input.CustomerId, values, timeout, ct);
        await ErpBusinessLog.Write(
            connection, (SqlTransaction)tx, timeout, company, user, name, 2, 21, input.CustomerId,
            "Cari harita konum düzeltme · Şube ID: " + input.BranchId, false, ct);
        // If any step throws, the transaction is disposed without commit and the changes are
        // rolled back.
        await tx.CommitAsync(ct);
    }

    internal async Task<Dictionary<string, decimal>> Risk(
        int customer, CustomerAccess access, CancellationToken ct)
    {
        await using var tx = await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        // Reads the card only as an access check inside the transaction; the result is discarded.
        await ReadLocation(customer, 0, access, (SqlTransaction)tx, ct);
        var risk = await CustomerRiskReader.Read(
            connection, (SqlTransaction)tx, company, customer, timeout, ct);
        await tx.CommitAsync(ct);
        return risk;
    }

    static string Text(Dictionary<string, object?> r, string key) =>
        Convert.ToString(r.GetValueOrDefault(key)) ?? "";

    static decimal? Number(Dictionary<string, object?> r, string key) =>
        r.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value) : null;
}
