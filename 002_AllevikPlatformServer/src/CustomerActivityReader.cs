using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads the optional activity sources of a customer's timeline. A source whose table or column is
/// missing (SQL 208 or 207) becomes a warning and an empty list; any other error propagates.
/// </summary>
internal static class CustomerActivityReader
{
    internal static async Task<List<Dictionary<string, object?>>> ReadOptional(SqlConnection connection, SqlTransaction tx, string company, int id, int timeout,
        string label, string sql, List<string> warnings, CancellationToken ct)
    {
        try { return await SqlRowReader.Read(connection, tx, sql, timeout, ct, ("@company", company), ("@id", id)); }
        catch (SqlException e) when (e.Errors.Cast<SqlError>().All(error => error.Number is 208 or 207))
        { warnings.Add(label + " kaynağı okunamadı (SQL " + e.Number + "). Bu bölüm eksik."); return []; }
    }
    /// <summary>
    /// Adds the customer's open quotes with label 4, after orders (1), visits (2) and collections (3).
    /// </summary>
    internal static async Task Append(SqlConnection connection, SqlTransaction tx, string company, int id, int timeout,
        List<Dictionary<string, object?>> events, List<string> warnings, CancellationToken ct) =>
        events.AddRange(await ReadOptional(connection, tx, company, id, timeout, "Teklif",
            "SELECT 0 id,COALESCE(EklemeZamani,Tarih) start,COALESCE(EklemeZamani,Tarih) [end],N'Teklif Verildi.No:'+COALESCE(CONVERT(nvarchar(max),No),N'') subject,4 label,\r\n" +
            "(SELECT Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) location,\r\n" +
            "N'Açıklaması : '+COALESCE(CONVERT(nvarchar(max),Aciklama),N'') description,GenelToplam amount\r\n" +
            "FROM dbo.Teklifler WHERE SirketKodu=@company AND CariId=@id AND Durumu=0", warnings, ct));
}
