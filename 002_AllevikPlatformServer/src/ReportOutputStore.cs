/*
 * Serves the print window from the company database, with each call opening its own connection.
 * Availability checks with OBJECT_ID which web tables exist. Layouts and ApplyDefault consult it
 * before touching the web layout or preference tables, so a database without those tables still
 * lists its ERP layouts. List items carry keys "erp:<id>" or "web:<id>", which ApplyDefault
 * matches against the user's saved default. Audit rows and mail-log rows share the private Write
 * insert, which picks the two value columns by table.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>Which of the web report tables (006-WebReportLayout.sql, 007-WebReportOutput.sql) the company database holds.</summary>
internal sealed record ReportOutputAvailability(bool Design, bool Output, bool Preference, bool Mail);

/// <summary>
/// The print window's lists and records in the company database: the ERP (dbo.ReportsLayout) and web
/// (dbo.WebReportLayout) layouts of a report, the user's default layout (dbo.WebReportPrintPreference,
/// the ERP's dbo.KullaniciDizaynOndegerleri), the output audit (dbo.WebReportOutputAudit) and the mail
/// log (dbo.WebReportMailLog).
/// </summary>
internal sealed class ReportOutputStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Returns an opened connection, which the caller owns and disposes.
    /// </summary>
    private async Task<SqlConnection> Open(CancellationToken ct)
    {
        var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return c;
    }

    /// <summary>
    /// Returns one row of four bits. The query runs again on every call, and Layouts and
    /// ApplyDefault call it on a second connection while their own is still open.
    /// </summary>
    internal async Task<ReportOutputAvailability> Availability(CancellationToken ct)
    {
        await using var c = await Open(ct);
        var row = (await SqlRowReader.Read(c, null, "SELECT CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportLayout') IS NULL THEN 0 ELSE 1 END AS bit) Design,CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportOutputAudit') IS NULL THEN 0 ELSE 1 END AS bit) Output,CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportPrintPreference') IS NULL THEN 0 ELSE 1 END AS bit) Preference,CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportMailLog') IS NULL THEN 0 ELSE 1 END AS bit) Mail", settings.CommandTimeoutSeconds, ct)).Single();
        return new(row["Design"] is true, row["Output"] is true, row["Preference"] is true, row["Mail"] is true);
    }

    /// <summary>
    /// The ERP layouts of the report (company or shared), then the company's web layouts. An ERP
    /// layout's version is the SHA-256 of its bytes, a web layout's its revision, both in hex.
    /// </summary>
    internal async Task<object> Layouts(ReportPrintFilter input, CancellationToken ct)
    {
        await using var c = await Open(ct);
        var items = new List<Dictionary<string, object?>>();
        // ERP rows include the company's own and the shared ones (SirketNo NULL). They come first,
        // ordered by name and then ID.
        foreach (var r in await SqlRowReader.Read(c, null, "SELECT ID,Adi,KopyaSayisi,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2) Version FROM dbo.ReportsLayout WHERE Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL) ORDER BY Adi,ID",
                     settings.CommandTimeoutSeconds, ct, ("@module", input.Module), ("@type", input.Type), ("@company", menu.SirketNo)))
            items.Add(Item(Convert.ToInt32(r["ID"]), true, r["Adi"], r["KopyaSayisi"], r["Version"]));
        // Web layouts are appended only when dbo.WebReportLayout exists.
        if ((await Availability(ct)).Design)
            foreach (var r in await SqlRowReader.Read(c, null, "SELECT Id,Adi,KopyaSayisi,CONVERT(varchar(64),CONVERT(varbinary(8),Revision),2) Version FROM dbo.WebReportLayout WHERE SirketKodu=@company AND Modul=@module AND Tur=@type ORDER BY Adi,Id",
                         settings.CommandTimeoutSeconds, ct, ("@module", input.Module), ("@type", input.Type), ("@company", menu.SirketNo)))
                items.Add(Item(Convert.ToInt32(r["Id"]), false, r["Adi"], r["KopyaSayisi"], r["Version"]));
        return items;
    }

    /// <summary>
    /// The key prefix keeps the two sources apart; for example, ERP ID 5 and web Id 5 become
    /// "erp:5" and "web:5". Null or DBNull copies read as 1, and standard and isDefault start as
    /// false.
    /// </summary>
    private static Dictionary<string, object?> Item(int id, bool erp, object? name, object? copies, object? version) => new()
    {
        ["id"] = id, ["key"] = (erp ? "erp:" : "web:") + id, ["name"] = Convert.ToString(name) ?? "",
        ["copies"] = copies is null or DBNull ? 1 : Convert.ToInt32(copies), ["erp"] = erp, ["standard"] = false,
        ["version"] = Convert.ToString(version) ?? "", ["isDefault"] = false
    };

    /// <summary>
    /// Marks the user's saved default (web preference first, else the ERP user default) when it is
    /// in the list; otherwise the list keeps the default it came with.
    /// </summary>
    internal async Task ApplyDefault(List<Dictionary<string, object?>> items, ReportPrintFilter input, CancellationToken ct)
    {
        await using var c = await Open(ct);
        string? key = null;
        // The web preference is read only when its table exists. ErpSource true gives an "erp:"
        // key, and anything else gives "web:".
        if ((await Availability(ct)).Preference)
            key = (await SqlRowReader.Read(c, null, "SELECT LayoutId,ErpSource FROM dbo.WebReportPrintPreference WHERE SirketKodu=@company AND UserId=@user AND Module=@module AND ReportType=@type",
                settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@user", menu.AktifKullanici!.Id), ("@module", input.Module), ("@type", input.Type)))
                .Select(r => (r["ErpSource"] is true ? "erp:" : "web:") + Convert.ToInt32(r["LayoutId"])).FirstOrDefault();
        // The ERP user default is queried only when no web preference was found, and it always
        // yields an "erp:" key.
        key ??= (await SqlRowReader.Read(c, null, "SELECT DizaynId FROM dbo.KullaniciDizaynOndegerleri WHERE KullId=@user AND Modul=@module AND Tur=@type",
            settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici!.Id), ("@module", input.Module), ("@type", input.Type)))
            .Select(r => "erp:" + Convert.ToInt32(r["DizaynId"])).FirstOrDefault();
        // With no saved default, or one that is not in the list, the items are left unchanged,
        // including any isDefault the caller had already set.
        if (key is null || items.All(i => (string?)i["key"] != key)) return;
        // Sets isDefault to true on each item with the matching key and to false on every other
        // item.
        foreach (var item in items) item["isDefault"] = (string?)item["key"] == key;
    }

    internal async Task SetDefault(ReportPrintFilter input, CancellationToken ct)
    {
        await using var c = await Open(ct);
        // Serializable isolation with UPDLOCK,HOLDLOCK on the update keeps two concurrent calls
        // for the same user and report from both finding no row and both inserting.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The statement updates the existing preference row, and inserts one only when @@ROWCOUNT
        // shows that no row was updated.
        await using var q = new SqlCommand("UPDATE dbo.WebReportPrintPreference WITH(UPDLOCK,HOLDLOCK) SET LayoutId=@id,ErpSource=@erp WHERE SirketKodu=@company AND UserId=@user AND Module=@module AND ReportType=@type;IF @@ROWCOUNT=0 INSERT dbo.WebReportPrintPreference(SirketKodu,UserId,Module,ReportType,LayoutId,ErpSource) VALUES(@company,@user,@module,@type,@id,@erp)", c, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@user", menu.AktifKullanici!.Id);
        q.Parameters.AddWithValue("@module", input.Module); q.Parameters.AddWithValue("@type", input.Type);
        q.Parameters.AddWithValue("@id", input.LayoutId); q.Parameters.AddWithValue("@erp", input.Erp);
        await q.ExecuteNonQueryAsync(ct);
        // The DefaultChanged audit row shares the transaction, so the preference and its audit
        // commit together.
        await Write(c, tx, "WebReportOutputAudit", input, "DefaultChanged", null, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>One output record: who prepared which report, document and layout, and how.</summary>
    internal async Task Audit(ReportPrintFilter input, string operation, string? detail, CancellationToken ct)
    {
        // Writes outside any transaction, on a connection of its own.
        await using var c = await Open(ct);
        await Write(c, null, "WebReportOutputAudit", input, operation, detail, ct);
    }

    /// <summary>A sent report mail, with its recipients and subject.</summary>
    internal async Task Mailed(ReportPrintFilter input, string recipients, string subject, CancellationToken ct)
    {
        // The recipients go into the Recipients column and the subject into Subject, through the
        // same insert as the audit.
        await using var c = await Open(ct);
        await Write(c, null, "WebReportMailLog", input, recipients, subject, ct);
    }

    /// <summary>
    /// The table name is interpolated into the SQL, and callers in this class pass only the two
    /// fixed names. The mail log maps the two values to Recipients and Subject, any other table to
    /// Operation and Detail, and a null detail is stored as NULL.
    /// </summary>
    private async Task Write(SqlConnection c, SqlTransaction? tx, string table, ReportPrintFilter input, string operation, string? detail, CancellationToken ct)
    {
        var (first, second) = table == "WebReportMailLog" ? ("Recipients", "Subject") : ("Operation", "Detail");
        await using var q = new SqlCommand($"INSERT dbo.{table}(SirketKodu,UserId,Actor,Module,ReportType,LayoutId,ErpSource,DocumentId,{first},{second},CreatedAt) VALUES(@company,@user,@actor,@module,@type,@layout,@erp,@document,@first,@second,SYSUTCDATETIME())", c, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@user", menu.AktifKullanici!.Id);
        q.Parameters.AddWithValue("@actor", WebAppAudit.UserLabel(menu.AktifKullanici.DisplayName));
        q.Parameters.AddWithValue("@module", input.Module); q.Parameters.AddWithValue("@type", input.Type);
        q.Parameters.AddWithValue("@layout", input.LayoutId); q.Parameters.AddWithValue("@erp", input.Erp);
        q.Parameters.AddWithValue("@document", input.DocumentId);
        q.Parameters.AddWithValue("@first", operation); q.Parameters.AddWithValue("@second", (object?)detail ?? DBNull.Value);
        await q.ExecuteNonQueryAsync(ct);
    }
}
