using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The e-document labels the ERP has stored for a taxpayer (its registered-user list), read only.
/// </summary>
internal static class ElectronicLabelStore
{
    internal static async Task<object> Read(SqlConnection connection, string tax, string? kind, string? type, int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, null, $"SELECT DISTINCT Alias FROM dbo.[{CustomerElectronicRules.Table(kind, type)}] WHERE Identifier=@tax AND Type=@type ORDER BY Alias",
            timeout, ct, ("@tax", tax), ("@type", type));
        return new { labels = rows.Select(r => new { name = Convert.ToString(r["Alias"]) ?? "" }).ToArray(), readOnly = true };
    }
}
