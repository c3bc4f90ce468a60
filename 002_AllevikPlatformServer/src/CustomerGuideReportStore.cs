using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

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
    /// <summary>
    /// The card's address label as one row.
    /// </summary>
    internal Task<ReportDataTable> Label(Dictionary<string, object?> card, CancellationToken ct)
    {
        string[] fields = ["Kodu", "Adi", "Adres", "MahalleAdi", "Ilce", "Il", "Tel", "VergiDaire", "VergiNo"];
        return Task.FromResult(new ReportDataTable("CariKartEtiket", fields.Select(k => new ReportDataColumn(k, "string")).ToArray(),
            [fields.ToDictionary(k => k, k => (object?)CustomerGuideReportRules.Text(card, k))]));
    }
    /// <summary>
    /// The visibility and department filter of the movement or document alias h: the filter's
    /// departments, else the caller's when restricted.
    /// </summary>
    private string Filter(SqlCommand q, CustomerGuideReportFilter f, bool actual)
    {
        var visible = f.Visibility switch { "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)", "hidden" when !actual => " AND h.GizliBelge=1", "hidden" => " AND (h.GizliBelge=1 OR h.GizliBelge IS NULL)", _ => "" };
        return visible + CustomerFinancialReader.DepartmentScope(q, f.Departments is { Length: > 0 } ? f.Departments : access.Unrestricted ? null : access.Departments);
    }
    private async Task<ReportDataTable> Read(string name, Func<SqlCommand, string> sql, CancellationToken ct)
    {
        await using var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company);
        q.CommandText = sql(q);
        await using var reader = await q.ExecuteReaderAsync(ct);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), SqlType(reader.GetFieldType(i)))).ToArray();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct)) { var r = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) r[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); rows.Add(r); }
        return new(name, columns, rows);
    }
    /// <summary>
    /// Every movement of the customer up to the end of To, in date order; those before From make
    /// the balance brought forward.
    /// </summary>
    internal Task<ReportDataTable> Movements(CustomerGuideReportFilter f, bool actual, CancellationToken ct) => Read("CariHareketleri", q =>
    {
        q.Parameters.AddWithValue("@id", f.CustomerId); q.Parameters.AddWithValue("@end", f.To.AddDays(1).ToDateTime(TimeOnly.MinValue));
        return "SELECT h.ID,h.Tarih,h.Vade,h.No,h.BelgeNo,h.Turu,h.HareketModul,h.HareketBelgeId,h.Aciklama,COALESCE(h.Borc,0) Borc,COALESCE(h.Alacak,0) Alacak,COALESCE(d.[MerkezBankasıKodu],N'TRY') Doviz,COALESCE(h.DovizTutar,0) DovizTutar " +
            "FROM dbo.CariHareketleri h LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.SirketKodu=@company AND h.CariId=@id AND h.GirisCikisKodu<>0 AND h.Tarih IS NOT NULL AND h.Tarih<@end" + Filter(q, f, actual) + " ORDER BY h.Tarih,h.ID";
    }, ct);
    /// <summary>
    /// The reconciliation balance reads the same movements up to the reconciliation date.
    /// </summary>
    internal Task<ReportDataTable> Reconciliation(CustomerGuideReportFilter f, bool actual, CancellationToken ct) => Movements(f, actual, ct);
    /// <summary>
    /// The document lines of the customer's invoices, for the detailed statement.
    /// </summary>
    internal Task<ReportDataTable> Details(int customerId, CancellationToken ct) => Read("BelgeDetaylari", q =>
    {
        q.Parameters.AddWithValue("@id", customerId);
        return "SELECT d.BelgeId,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,d.Miktar,d.Brm Birim,d.BrmFiyati BirimFiyat,d.Net Tutar FROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu " +
            "LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE b.SirketKodu=@company AND b.CariId=@id ORDER BY d.BelgeId,d.ID";
    }, ct);
    /// <summary>
    /// The customer's sales and purchase invoices dated From to To.
    /// </summary>
    internal Task<ReportDataTable> Invoices(CustomerGuideReportFilter f, bool actual, CancellationToken ct) => Read("Belgeler", q =>
    {
        q.Parameters.AddWithValue("@id", f.CustomerId); q.Parameters.AddWithValue("@from", f.From.ToDateTime(TimeOnly.MinValue)); q.Parameters.AddWithValue("@end", f.To.AddDays(1).ToDateTime(TimeOnly.MinValue));
        return "SELECT h.BelgeId,h.Turu,h.Tarih,h.No,COALESCE(h.Net,0) Net,COALESCE(h.Kdv,0) Kdv,COALESCE(h.GenelToplam,0) GenelToplam FROM dbo.Belgeler h WHERE h.SirketKodu=@company AND h.CariId=@id AND h.Turu IN(1,3,4,6,7,8,9) AND h.Tarih>=@from AND h.Tarih<@end"
            + Filter(q, f, actual) + " ORDER BY h.Tarih,h.BelgeId";
    }, ct);
    /// <summary>
    /// The open payment lines of the customer's movements falling due From to To.
    /// </summary>
    internal Task<ReportDataTable> Payments(CustomerGuideReportFilter f, System.Text.Json.JsonElement sources, CancellationToken ct) => Read("Odemeler", q =>
    {
        q.Parameters.AddWithValue("@id", f.CustomerId); q.Parameters.AddWithValue("@from", f.From.ToDateTime(TimeOnly.MinValue)); q.Parameters.AddWithValue("@end", f.To.AddDays(1).ToDateTime(TimeOnly.MinValue));
        return "SELECT h.ID,h.Tarih,h.Vade,h.No,h.BelgeNo,h.Aciklama,COALESCE(h.Tutar,0) Tutar,COALESCE(h.AcikTutar,0) AcikTutar,o.* FROM dbo.CariHareketleri h LEFT JOIN dbo.OdemeHareketleri o ON o.CariHareketId=h.ID " +
            "WHERE h.SirketKodu=@company AND h.CariId=@id AND COALESCE(h.AcikTutar,0)<>0 AND h.Vade>=@from AND h.Vade<@end" + Filter(q, f, true) + " ORDER BY h.Vade,h.ID";
    }, ct);
    /// <summary>
    /// Records a printed reconciliation or Ba/Bs form in the business log, with its rows.
    /// </summary>
    internal Task RecordPrint(CustomerGuideReportFilter f, ReportDataTable printed, int user, string userName, CancellationToken ct) =>
        ErpBusinessLog.Write(connection, tx, timeout, company, user, userName, 2, f.Mode == "babs" ? 4 : 3, f.CustomerId, f.Mode == "babs" ? "Cari Ba/Bs mutabakat yazdırma" : "Cari mutabakat yazdırma", true, ct,
            details: System.Text.Json.JsonSerializer.Serialize(printed.Rows));
}
