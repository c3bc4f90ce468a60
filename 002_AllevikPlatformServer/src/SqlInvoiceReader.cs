using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Shared pieces of the invoice and dispatch list readers.
/// </summary>
internal static class SqlInvoiceReader
{
    /// <summary>
    /// Price and amount fields hidden from users whose monetary fields are closed.
    /// </summary>
    internal static readonly HashSet<string> Sensitive = new(StringComparer.OrdinalIgnoreCase)
    {
        "BrmFiyati", "Brut", "Isk", "IskTutari", "Net", "Kdv", "EkKdv", "GenelToplam", "GenelTutar", "DovizGenelToplam",
        "DovizBirimFiyat", "DovizGenelTutar", "NetBrmFiyat", "NetAnaBrmFiyat", "Maliyet", "KarZarar"
    };

    /// <summary>
    /// Invoice types (Belgeler.Turu) of a list: sales 6–9 with sales returns 3, purchases 1 and 5
    /// with purchase returns 2. A company may show sales returns among purchases (salesReturns) and
    /// purchase returns among sales (purchaseReturns).
    /// </summary>
    internal static int[] Types(string kind, bool salesReturns, bool purchaseReturns) => kind switch
    {
        "sales" => [6, 7, 8, 9, .. salesReturns ? Array.Empty<int>() : [3], .. purchaseReturns ? [2] : Array.Empty<int>()],
        "purchases" => [1, 5, .. purchaseReturns ? Array.Empty<int>() : [2], .. salesReturns ? [3] : Array.Empty<int>()],
        _ => throw new ArgumentException("Fatura türü geçersiz.")
    };

    /// <summary>
    /// The columns of the given dbo tables as the database has them, so readers can leave out
    /// what an older schema lacks.
    /// </summary>
    internal static async Task<Dictionary<string, HashSet<string>>> Schema(SqlConnection connection, CancellationToken ct, IReadOnlyCollection<string> tables)
    {
        using var command = new SqlCommand("SELECT t.name TableName,c.name ColumnName FROM sys.columns c JOIN sys.tables t ON t.object_id=c.object_id WHERE SCHEMA_NAME(t.schema_id)=N'dbo' AND t.name IN(SELECT value FROM OPENJSON(@tables))", connection);
        command.Parameters.AddWithValue("@tables", System.Text.Json.JsonSerializer.Serialize(tables));
        var schema = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in await SqlRowReader.Read(command, ct))
        {
            var table = Convert.ToString(row["TableName"]) ?? "";
            if (!schema.TryGetValue(table, out var columns)) schema[table] = columns = new(StringComparer.OrdinalIgnoreCase);
            columns.Add(Convert.ToString(row["ColumnName"]) ?? "");
        }
        return schema;
    }

    /// <summary>
    /// The rows of the reader's current result set, DBNull as null.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> Rows(SqlDataReader reader, CancellationToken ct) => SqlRowReader.Rows(reader, ct);
}
