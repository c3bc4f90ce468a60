/*
 * Reads and changes the company's report layouts, with each public call opening its own
 * connection. Writes to web layouts run in a transaction together with an audit row. Every update
 * or delete also matches the row's current version string, so a change made in another session
 * since the client read the row matches no row and ends in a 409 CardRuleException. ERP layout
 * changes run without a transaction or an audit row, and match on the SHA-256 hex of the stored
 * bytes instead. Incoming versions are upper-cased before comparison, because CONVERT style 2
 * writes upper-case hex with no 0x prefix.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The company's web report layouts (dbo.WebReportLayout, audited in dbo.WebReportLayoutAudit) and
/// the ERP layouts it reads and renames (dbo.ReportsLayout). A web layout's version is its 8-byte
/// Revision in hex; an ERP layout's is the SHA-256 of its bytes in hex.
/// </summary>
internal sealed class ReportLayoutStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Command timeout in seconds from the ERP database settings, applied to every command built in
    /// this class.
    /// </summary>
    private int Timeout => settings.CommandTimeoutSeconds;
    private const string Revision = "CONVERT(varchar(64),CONVERT(varbinary(8),Revision),2)";
    /// <summary>
    /// Gives the SHA-256 of the Report bytes as 64 upper-case hex characters. Any change to the
    /// stored bytes gives a different value, so it serves as the version of ERP rows, which have no
    /// revision column.
    /// </summary>
    private const string ErpHash = "CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2)";

    /// <summary>
    /// Returns an already opened connection, which the caller owns and disposes with await using.
    /// </summary>
    private async Task<SqlConnection> Open(CancellationToken ct)
    {
        var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return c;
    }

    private static SqlCommand Command(SqlConnection c, SqlTransaction? tx, string sql, int timeout, params (string, object?)[] args)
    {
        var q = new SqlCommand(sql, c, tx) { CommandTimeout = timeout };
        foreach (var (name, value) in args) q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return q;
    }

    /// <summary>
    /// Writes the audit row inside the caller's transaction, so it commits or rolls back together
    /// with the change it records. It needs a signed-in AktifKullanici.
    /// </summary>
    private async Task Audit(SqlConnection c, SqlTransaction tx, int id, string operation, CancellationToken ct)
    {
        await using var q = Command(c, tx, "INSERT dbo.WebReportLayoutAudit(SirketKodu,UserId,Actor,Source,LayoutId,Operation,CreatedAt) VALUES(@company,@user,@actor,@source,@id,@operation,SYSUTCDATETIME())", Timeout,
            ("@company", menu.SirketNo), ("@user", menu.AktifKullanici!.Id), ("@actor", WebAppAudit.UserLabel(menu.AktifKullanici.DisplayName)), ("@source", WebAppAudit.Source), ("@id", id), ("@operation", operation));
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the current company's web layouts for one module and type, ordered by name and then
    /// Id. The version column is the same hex revision that Change and Write expect back.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(int module, int type, CancellationToken ct)
    {
        await using var c = await Open(ct);
        return await SqlRowReader.Read(c, null, $"SELECT Id id,Adi name,KopyaSayisi copies,{Revision} version,UpdatedAt updatedAt FROM dbo.WebReportLayout WHERE SirketKodu=@company AND Modul=@module AND Tur=@type ORDER BY Adi,Id",
            Timeout, ct, ("@company", menu.SirketNo), ("@module", module), ("@type", type));
    }

    /// <summary>
    /// The insert and its audit row commit together. If anything throws before CommitAsync,
    /// disposing the uncommitted transaction rolls both back.
    /// </summary>
    internal async Task<int> Create(ReportLayoutCreate input, byte[] layout, CancellationToken ct)
    {
        await using var c = await Open(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        var id = await Insert(c, tx, input.Module, input.Type, input.Name.Trim(), input.Copies, layout, ct);
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// OUTPUT INSERTED.Id returns the new row's Id, which the audit row then records as LayoutId.
    /// Both timestamps are set from the server's UTC clock.
    /// </summary>
    private async Task<int> Insert(SqlConnection c, SqlTransaction tx, int module, int type, string name, int copies, byte[] layout, CancellationToken ct)
    {
        await using var q = Command(c, tx, "INSERT dbo.WebReportLayout(SirketKodu,Modul,Tur,Adi,KopyaSayisi,LayoutXml,CreatedAt,UpdatedAt,Actor,UserId) OUTPUT INSERTED.Id VALUES(@company,@module,@type,@name,@copies,@layout,SYSUTCDATETIME(),SYSUTCDATETIME(),@actor,@user)", Timeout,
            ("@company", menu.SirketNo), ("@module", module), ("@type", type), ("@name", name), ("@copies", copies), ("@actor", WebAppAudit.UserLabel(menu.AktifKullanici!.DisplayName)), ("@user", menu.AktifKullanici.Id));
        // A size of -1 declares varbinary(max), so the whole layout is sent without a size
        // inferred from the array.
        q.Parameters.Add("@layout", SqlDbType.VarBinary, -1).Value = layout;
        var id = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        await Audit(c, tx, id, "Create", ct);
        return id;
    }

    /// <summary>A web layout of this company: id, module, type, name, copies, layout bytes and revision.</summary>
    internal async Task<Dictionary<string, object?>> Read(int id, CancellationToken ct)
    {
        // Unlike List, this returns the revision as the raw 8 bytes rather than hex text.
        await using var c = await Open(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT Id id,Modul module,Tur type,Adi name,KopyaSayisi copies,LayoutXml layout,CONVERT(varbinary(8),Revision) revision FROM dbo.WebReportLayout WHERE Id=@id AND SirketKodu=@company",
            Timeout, ct, ("@id", id), ("@company", menu.SirketNo));
        // The row is matched on both Id and company, so an Id belonging to another company also
        // ends here as a 404.
        return rows.SingleOrDefault() ?? throw new CardRuleException("Tasarım bulunamadı. Listeyi yenileyin.", 404);
    }

    /// <summary>An ERP layout of the report, the company's own or a shared one; another one reads as denied.</summary>
    internal async Task<byte[]> ErpLayout(int module, int type, int id, CancellationToken ct)
    {
        await using var c = await Open(ct);
        // Shared ERP layouts are the rows whose SirketNo is NULL.
        var rows = await SqlRowReader.Read(c, null, "SELECT Report FROM dbo.ReportsLayout WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)",
            Timeout, ct, ("@id", id), ("@module", module), ("@type", type), ("@company", menu.SirketNo));
        // Any count other than one, such as a missing Id or an Id of another module, type or
        // company, throws ErpAccessDeniedException rather than a not-found error.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // A matching row whose Report is NULL, or is not a byte array, gives a 409.
        return rows[0]["Report"] as byte[] ?? throw new CardRuleException("Dizayn boş.", 409);
    }

    /// <summary>
    /// "metadata" renames a web layout and sets its copies, "delete" removes it; both only while
    /// its revision is the one the client read.
    /// </summary>
    internal async Task Change(int id, string operation, ReportLayoutChange input, CancellationToken ct)
    {
        // Only the two named operations are accepted, and this is checked before any connection is
        // opened.
        if (operation is not ("metadata" or "delete")) throw new ArgumentException("Tasarım işlemi geçersiz.");
        await using var c = await Open(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // Both statements filter by Id, company and version, so the affected row count is 1 only
        // when the row is unchanged since the client read it.
        var sql = operation == "delete"
            ? $"DELETE dbo.WebReportLayout WHERE Id=@id AND SirketKodu=@company AND {Revision}=@version"
            : $"UPDATE dbo.WebReportLayout SET Adi=@name,KopyaSayisi=@copies,UpdatedAt=SYSUTCDATETIME(),Actor=@actor,UserId=@user WHERE Id=@id AND SirketKodu=@company AND {Revision}=@version";
        // One parameter set serves both statements. If the row count is not exactly 1, for example
        // 0 after another session changed the revision, a 409 is thrown before the audit and the
        // transaction rolls back on dispose.
        await using (var q = Command(c, tx, sql, Timeout, ("@id", id), ("@company", menu.SirketNo), ("@version", input.Version?.ToUpperInvariant()), ("@name", input.Name?.Trim()),
                         ("@copies", input.Copies), ("@actor", WebAppAudit.UserLabel(menu.AktifKullanici!.DisplayName)), ("@user", menu.AktifKullanici.Id)))
            if (await q.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Tasarım başka bir oturumda değişti. Listeyi yenileyin.", 409);
        // The audit operation is "Delete" or "Metadata", taken from the operation checked above.
        await Audit(c, tx, id, operation == "delete" ? "Delete" : "Metadata", ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>Writes a designed layout over a web layout still at the session's revision; returns the new revision.</summary>
    internal async Task<string> Write(int id, string version, byte[] layout, CancellationToken ct)
    {
        await using var c = await Open(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // Replacing Revision with INSERTED.Revision in OUTPUT returns the new revision in the same
        // hex form as List. When the WHERE clause matches no row, nothing is output and
        // ExecuteScalarAsync returns null.
        await using var q = Command(c, tx, $"UPDATE dbo.WebReportLayout SET LayoutXml=@layout,UpdatedAt=SYSUTCDATETIME(),Actor=@actor,UserId=@user OUTPUT {Revision.Replace("Revision", "INSERTED.Revision")} WHERE Id=@id AND SirketKodu=@company AND {Revision}=@version", Timeout,
            ("@id", id), ("@company", menu.SirketNo), ("@version", version.ToUpperInvariant()), ("@actor", WebAppAudit.UserLabel(menu.AktifKullanici!.DisplayName)), ("@user", menu.AktifKullanici.Id));
        q.Parameters.Add("@layout", SqlDbType.VarBinary, -1).Value = layout;
        // Convert.ToString turns a null scalar into an empty string, which is the case the next
        // check catches.
        var revision = Convert.ToString(await q.ExecuteScalarAsync(ct));
        // An empty revision means the version no longer matched, so no layout bytes were written.
        if (string.IsNullOrEmpty(revision)) throw new CardRuleException("Tasarım başka bir oturumda değişti. Yeniden açın.", 409);
        await Audit(c, tx, id, "Layout", ct);
        await tx.CommitAsync(ct);
        return revision;
    }

    /// <summary>
    /// Renames an ERP layout while its bytes still hash to the version read (and, when given, it
    /// still has the name the client showed).
    /// </summary>
    internal async Task RenameErpLayout(int module, int type, int id, ReportLayoutChange input, string? currentName, CancellationToken ct)
    {
        // SirketNo=@company limits this to the company's own rows, so shared rows (SirketNo NULL),
        // which ErpLayout can read, cannot be renamed. When currentName is null, the name
        // condition is skipped.
        await ErpChange($"UPDATE dbo.ReportsLayout SET Adi=@name,KopyaSayisi=@copies WHERE ID=@id AND Modul=@module AND Tur=@type AND SirketNo=@company AND {ErpHash}=@version AND (@current IS NULL OR Adi=@current)",
            module, type, id, input.Version, ct, ("@name", input.Name.Trim()), ("@copies", input.Copies), ("@current", currentName));
    }

    /// <summary>
    /// Deletes only when the row belongs to this company and still hashes to the given version.
    /// </summary>
    internal Task DeleteErp(int module, int type, int id, string version, CancellationToken ct) =>
        ErpChange($"DELETE dbo.ReportsLayout WHERE ID=@id AND Modul=@module AND Tur=@type AND SirketNo=@company AND {ErpHash}=@version", module, type, id, version, ct);

    /// <summary>
    /// The new bytes go through AddWithValue, so their SQL type is inferred from the byte array.
    /// The version check runs against the bytes before the update.
    /// </summary>
    internal Task WriteErp(int module, int type, int id, string version, byte[] layout, CancellationToken ct) =>
        ErpChange($"UPDATE dbo.ReportsLayout SET Report=@layout WHERE ID=@id AND Modul=@module AND Tur=@type AND SirketNo=@company AND {ErpHash}=@version", module, type, id, version, ct, ("@layout", layout));

    /// <summary>
    /// Combines the common parameters with the extra ones in a collection expression. Any row count
    /// other than 1, for example a stale hash or a shared row, throws 409.
    /// </summary>
    private async Task ErpChange(string sql, int module, int type, int id, string? version, CancellationToken ct, params (string, object?)[] extra)
    {
        await using var c = await Open(ct);
        await using var q = Command(c, null, sql, Timeout, [("@id", id), ("@module", module), ("@type", type), ("@company", menu.SirketNo), ("@version", version?.ToUpperInvariant()), .. extra]);
        if (await q.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Dizayn değişti veya bu şirkete ait değil. Listeyi yenileyin.", 409);
    }

    /// <summary>
    /// Adds the web standard layouts shipped for the report (Configuration/FirstInstall catalog) that
    /// the company does not hold yet under their name; returns how many were added.
    /// </summary>
    internal async Task<int> ImportMissing(int module, int type, CancellationToken ct)
    {
        await using var c = await Open(ct);
        // Under Serializable isolation, the UPDLOCK,HOLDLOCK count below keeps its range locked
        // until commit, so two imports running at once cannot both insert the same name.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var count = 0;
        // Only catalog designs for this module and type are considered.
        foreach (var (design, layout) in FirstInstallWebDesigns.Read().Where(d => d.Type.Module == module && d.Type.Type == type))
        {
            // An existing layout is recognised only by this exact suffixed name. A renamed copy
            // does not count, so the design is imported again.
            var name = design.Title + " (Web App Standart)";
            await using (var q = Command(c, tx, "SELECT COUNT(*) FROM dbo.WebReportLayout WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Modul=@module AND Tur=@type AND Adi=@name", Timeout,
                             ("@company", menu.SirketNo), ("@module", module), ("@type", type), ("@name", name)))
                if (Convert.ToInt32(await q.ExecuteScalarAsync(ct)) > 0) continue;
            // A catalog layout that fails ValidateLayout throws and aborts the whole import,
            // because the transaction is never committed. Each imported layout starts with one
            // copy.
            await Insert(c, tx, module, type, name, 1, ReportLayoutService.ValidateLayout(layout), ct);
            count++;
        }
        // For example, if the catalog holds 3 designs for the report and 1 name already exists, 2
        // rows are inserted and 2 is returned.
        await tx.CommitAsync(ct);
        return count;
    }

    /// <summary>
    /// The lot label prints mark the lot's barcode as printed (TBL_DEPO_LOTURUNYERI.BARKODBASIM);
    /// a database without that field gets a notice in the print window.
    /// </summary>
    internal async Task<string> LotFieldWarnings(int type, CancellationToken ct)
    {
        await using var c = await Open(ct);
        // COL_LENGTH returns NULL when the table or the column is missing, and either case yields
        // Missing = 1.
        var missing = (await SqlRowReader.Read(c, null, "SELECT CAST(CASE WHEN COL_LENGTH('dbo.TBL_DEPO_LOTURUNYERI','BARKODBASIM') IS NULL THEN 1 ELSE 0 END AS bit) Missing", Timeout, ct)).Single()["Missing"] is true;
        // Type 1 selects one wording and any other type selects the other. When the column exists,
        // an empty string is returned.
        return missing ? $"Lot {(type == 1 ? "etiket" : "barkod")} baskısı işaretlenemez: TBL_DEPO_LOTURUNYERI.BARKODBASIM alanı bulunamadı." : "";
    }
}
