/*
 * Returns the active company's map web key. It returns an empty string when the ERP is not
 * configured, the column is absent, or the stored value is null or blank.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class ErpMapCompanySettings
{
    internal static async Task<string> Read(FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct)
    {
        if (!settings.Configured) return string.Empty;
        // The menu is loaded before its system connection and active company are used.
        await menu.YukleAsync(ct);
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Read(c, menu.AktifSirket.Id, menu.SirketNo, settings.CommandTimeoutSeconds, ct);
    }

    internal static async Task<string> Read(SqlConnection c, int companyId, string company, int timeout, CancellationToken ct)
    {
        // Databases without the optional map key column have an empty company setting.
        await using var availability = new SqlCommand("SELECT COL_LENGTH(N'dbo.Sirketler',N'GoogleHaritaWebAnahtari')", c) { CommandTimeout = timeout };
        // COL_LENGTH returns NULL for a missing column, which arrives here as DBNull.
        if (await availability.ExecuteScalarAsync(ct) is null or DBNull) return string.Empty;
        // Only the active company's row is read; a missing match is treated as access denied.
        await using var q = new SqlCommand("SELECT GoogleHaritaWebAnahtari FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", c) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", companyId); q.Parameters.AddWithValue("@company", company);
        var value = await q.ExecuteScalarAsync(ct) ?? throw new ErpAccessDeniedException();
        var result = value is DBNull ? string.Empty : Convert.ToString(value) ?? string.Empty;
        // Whitespace-only values are returned as empty; all others are returned untrimmed.
        return string.IsNullOrWhiteSpace(result) ? string.Empty : result;
    }
}
