/*
 * Reads a record's history from a company's dbo.Log, optionally in another database. Read returns
 * a count and a page of entries together with the creator and last-change fields taken from the
 * caller's header. Detail returns one entry under the same filter.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// A record's history from the ERP log (dbo.Log): who created and last changed it, and its log
/// entries of one module and program, newest first, 50 to a page. prefix keeps the entries whose
/// header starts with it; an empty search matches all.
/// </summary>
internal static class SqlDocumentHistory
{
    /// <summary>
    /// The search runs over the header, details and user name joined with spaces. The prefix is a
    /// LIKE pattern, so Arguments escapes it.
    /// </summary>
    private const string Where = "SirketKodu=@company AND ModuleNo=@module AND ProgramNo=@program AND KayitId=@id AND (@prefix=N'' OR Header LIKE @prefix+N'%') AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)";

    internal static async Task<object> Read(SqlConnection c, string company, int module, int program, int id, int page, string? search,
        IReadOnlyDictionary<string, object?> header, int timeout, CancellationToken ct, string? database = null, string? prefix = null)
    {
        // A null search passes the length test and is sent as an empty string, which matches every
        // entry.
        if (page is < 1 or > 100000 || search?.Length > 100) throw new ArgumentException("Kayıt bilgisi filtresi geçersiz.");
        // Page 2 gives an offset of 50.
        var args = Arguments(company, module, program, id, search, prefix, ("@offset", (page - 1) * 50));
        // Count and page use the same Where and arguments, so the total always matches the paged
        // entries.
        var total = Convert.ToInt32((await SqlRowReader.Read(c, null, $"SELECT COUNT(*) total FROM {Table(database)} WHERE {Where}", timeout, ct, args)).Single()["total"]);
        var entries = await SqlRowReader.Read(c, null, $"SELECT Id id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user] FROM {Table(database)} WHERE {Where} ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY", timeout, ct, args);
        return new
        {
            created = header.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"), createdAt = header.GetValueOrDefault("EklemeZamani"),
            changed = header.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi"), changedAt = header.GetValueOrDefault("DuzeltmeZamani"),
            entries, total, demo = false
        };
    }

    /// <summary>One entry of the record's history; a log id outside it answers 404.</summary>
    internal static async Task<object> Detail(SqlConnection c, string company, int module, int program, int id, int log, bool demo, string search,
        int timeout, CancellationToken ct, string? database = null, string? prefix = null)
    {
        // In demo mode no query runs and the entry is null.
        if (demo) return new { entry = (object?)null, demo = true };
        // Detail repeats the full Where, including prefix and search, so a log id that is outside
        // the filtered history also answers 404.
        var entry = (await SqlRowReader.Read(c, null, $"SELECT Id id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user] FROM {Table(database)} WHERE Id=@log AND {Where}", timeout, ct,
            Arguments(company, module, program, id, search, prefix, ("@log", log)))).SingleOrDefault() ?? throw new Allevik.Platform.Application.CardRuleException("Kayıt geçmişi bulunamadı.", 404);
        return new { entry, demo = false };
    }

    /// <summary>
    /// The database name is put in brackets with every ] doubled.
    /// </summary>
    private static string Table(string? database) => string.IsNullOrWhiteSpace(database) ? "dbo.Log" : "[" + database.Trim().Replace("]", "]]") + "].dbo.Log";

    /// <summary>
    /// [ is escaped first so the brackets added for % and _ are not escaped again; for example,
    /// 50%_ becomes 50[%][_].
    /// </summary>
    private static (string, object?)[] Arguments(string company, int module, int program, int id, string? search, string? prefix, (string, object?) extra) =>
        [("@company", company), ("@module", module), ("@program", program), ("@id", id), ("@search", search ?? ""), ("@prefix", (prefix ?? "").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")), extra];
}
