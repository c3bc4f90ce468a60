using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Read-only B2b directory of the active company: its dealer users (without their password) and
/// its portal slides.
/// </summary>
internal sealed class B2bDirectoryStore(SqlConnection connection, int timeout, string company)
{
    internal async Task<List<Dictionary<string, object?>>> Users(CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, null, "SELECT * FROM dbo.B2bUsers WHERE SirketKodu=@company ORDER BY BayiKullaniciKodu", timeout, ct, ("@company", company));
        foreach (var row in rows) row.Remove("Sifre");
        return rows;
    }

    internal Task<List<Dictionary<string, object?>>> Slides(CancellationToken ct)
        => SqlRowReader.Read(connection, null, "SELECT * FROM dbo.B2bSlides WHERE SirketKodu=@company ORDER BY Id", timeout, ct, ("@company", company));
}
