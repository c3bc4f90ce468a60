using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Inserts a customer, material or salesperson card that an import creates: stamps the company and
/// the adding user, sets the card type when one is given, and returns the new key.
/// </summary>
internal static class ErpImportedCardStore
{
    internal static async Task<int> Insert(SqlConnection db, SqlTransaction tx, string table, string key, Dictionary<string, object?> values,
        string company, int userId, string userName, int timeout, CancellationToken ct, int? type = null, string? header = null)
    {
        values["SirketKodu"] = company;
        values["EkleyenKullaniciId"] = userId;
        values["EkleyenKullaniciAdiSoyadi"] = userName;
        values["EklemeZamani"] = OrderImportService.Now;
        if (type is not null) values["Turu"] = type.Value;
        var id = await SqlRecordWriter.Write(db, tx, table, key, 0, values, timeout, ct);
        values[key] = id;
        if (header is not null) await ErpBusinessLog.Write(db, tx, timeout, company, userId, userName, 1, 1, id, header, true, ct);
        return id;
    }
}
