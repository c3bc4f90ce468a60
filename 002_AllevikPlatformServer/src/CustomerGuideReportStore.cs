using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads for the customer guide reports on the caller's connection and transaction, within the
/// caller's customer access.
/// </summary>
internal sealed class CustomerGuideReportStore(SqlConnection connection, string company, int timeout, CustomerAccess access, SqlTransaction? tx)
{
    /// <summary>
    /// The user's "amount fields closed" flag as column hidden, from the system database.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> MonetaryFlags(SqlConnection system, int timeout, int user, CancellationToken ct) =>
        SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@user", timeout, ct, ("@user", user));
    /// <summary>
    /// The company's departments as code and name.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> Departments(SqlConnection system, int timeout, string company, CancellationToken ct) =>
        SqlRowReader.Read(system, null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", timeout, ct, ("@company", company));
    /// <summary>
    /// The report column type of a CLR field type, as the report runtimes read them; any other
    /// type is read as a string.
    /// </summary>
    internal static string SqlType(Type type) => type == typeof(int) || type == typeof(byte) ? "int" : type == typeof(short) ? "short" : type == typeof(long) ? "long"
        : type == typeof(decimal) ? "decimal" : type == typeof(double) ? "double" : type == typeof(float) ? "float" : type == typeof(DateTime) ? "dateTime"
        : type == typeof(bool) ? "boolean" : type == typeof(byte[]) ? "base64Binary" : "string";
    /// <summary>
    /// The customer card, locked until the transaction ends; a card outside the access reads as
    /// missing.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Card(int id, CancellationToken ct)
    {
        await using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@id", id);
        q.CommandText = "SELECT CAR.* FROM dbo.Cariler CAR" + (tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE CAR.SirketKodu=@company AND CAR.CariId=@id AND (" + CustomerOpenAccountsStore.CardScope(q, access) + ")";
        var rows = new List<Dictionary<string, object?>>();
        await using (var reader = await q.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct)) { var r = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) r[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); rows.Add(r); }
        return rows.Count == 1 ? rows[0] : throw new ErpAccessDeniedException();
    }
}
