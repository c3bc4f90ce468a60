using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class ErpPricePrecision
{
    /// <summary>
    /// The decimal scale of the table's unit price column (BrmFiyati); 2 when the column is absent.
    /// </summary>
    internal static async Task<int> Read(SqlConnection connection, string table, CancellationToken ct, SqlTransaction? transaction = null)
    {
        using var command = new SqlCommand("SELECT scale FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=N'BrmFiyati'", connection, transaction);
        command.Parameters.AddWithValue("@table", "dbo." + table);
        var scale = await command.ExecuteScalarAsync(ct);
        return scale is null or DBNull ? 2 : Convert.ToInt32(scale);
    }
}
