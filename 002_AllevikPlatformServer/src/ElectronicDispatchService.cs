/*
 * Lists and serves the company's archived e-dispatch documents, sent or received, chosen by a kind
 * string. Read and File both map the kind to a table and program through Source and check their
 * input first. Only then do they call Authorize and open a company connection, so an unknown kind
 * or bad input fails before any permission or database work. Read pages the table newest first and
 * counts the same filter for the total. File returns one row's stored UBL bytes or renders them to
 * PDF.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The query of an e-dispatch archive list: Page from 1, up to 100 rows, dates From–To, a
/// number/party Search.
/// </summary>
internal sealed record ElectronicDispatchRequest(int Page = 1, int PageSize = 50, DateTime? From = null, DateTime? To = null, string? Search = null);

/// <summary>An archived e-dispatch file; FileName is the dispatch number the UBL must carry.</summary>
internal sealed record ElectronicDispatchFile(byte[] Content, string FileName);

/// <summary>
/// The e-dispatch archives of the company: sent ones (dbo.EIrsaliyeler, "outgoing", read under
/// the sales dispatch program) and received ones (dbo.EIrsaliyelerGelen, "incoming", under the
/// purchase dispatch program). Files are the stored UBL ("xml") or its view as PDF ("pdf").
/// </summary>
internal sealed class ElectronicDispatchService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// An unknown kind throws ArgumentException. The table name returned here is the only text
    /// spliced into the SQL; every request value goes in as a parameter.
    /// </summary>
    static (string Table, string Program) Source(string kind) => kind switch
    {
        "outgoing" => ("EIrsaliyeler", DispatchDocumentTypes.Program("sales")),
        "incoming" => ("EIrsaliyelerGelen", DispatchDocumentTypes.Program("purchases")),
        _ => throw new ArgumentException("e-İrsaliye türü geçersiz.")
    };

    async Task Authorize(string program, CancellationToken ct)
    {
        // Without configured database settings, or with Platform:ForceDemo on, there is no archive
        // to read, so this answers 409 rather than 403.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda e-irsaliye arşivi bulunmuyor.", 409);
        await menu.YukleAsync(ct);
        // A missing active user falls back to Id 0. A user that FindAsync does not return is
        // denied.
        var user = await identities.FindAsync(menu.AktifKullanici?.Id ?? 0, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CustomerPermission(user, "Oku", ct, program)) throw new ErpAccessDeniedException();
    }

    internal async Task<object> Read(string kind, ElectronicDispatchRequest request, CancellationToken ct)
    {
        var (table, program) = Source(kind);
        // Capping Page at 100000 keeps the offset (Page-1)*PageSize at most 99999*100 = 9,999,900,
        // well inside int. When either date is null the From > To check is false and passes.
        if (request.Page is < 1 or > 100000 || request.PageSize is < 1 or > 100 || request.Search?.Length > 100 ||
            request.From > request.To)
            throw new ArgumentException("e-İrsaliye sorgusu geçersiz.");
        await Authorize(program, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // To counts as a whole day: a To of day D becomes midnight of D+1, so Tarih<@to keeps all
        // of D. The search matches substrings of the dispatch number; an empty search matches
        // every row.
        var where = "SirketKodu=@company AND (@from IS NULL OR Tarih>=@from) AND (@to IS NULL OR Tarih<@to) AND (@search=N'' OR CHARINDEX(@search,ISNULL(IrsaliyeNo,N''))>0)";
        (string, object?)[] args = [("@company", menu.SirketNo), ("@from", request.From?.Date), ("@to", request.To?.Date.AddDays(1)),
            ("@search", request.Search ?? ""), ("@offset", (request.Page - 1) * request.PageSize), ("@size", request.PageSize)];
        var items = await SqlRowReader.Read(c, null, $"SELECT Id id,IrsaliyeNo number,UUID uuid,Tarih date FROM dbo.{table} WHERE {where} " +
            "ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY", settings.CommandTimeoutSeconds, ct, args);
        // The count reuses the same WHERE and arguments, so total covers every matching row, not
        // just this page.
        var total = await SqlRowReader.Read(c, null, $"SELECT COUNT(*) total FROM dbo.{table} WHERE {where}", settings.CommandTimeoutSeconds, ct, args);
        return new { items, total = total[0]["total"], page = request.Page };
    }

    internal async Task<ElectronicDispatchFile> File(string kind, int id, string format, CancellationToken ct)
    {
        var (table, program) = Source(kind);
        if (id <= 0 || format is not ("xml" or "pdf")) throw new ArgumentException("e-İrsaliye dosyası geçersiz.");
        await Authorize(program, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // A missing id and another company's id both give access denied, so the two cases look the
        // same to the caller.
        var row = (await SqlRowReader.Read(c, null, $"SELECT IrsaliyeNo,XmlUbl FROM dbo.{table} WHERE Id=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var number = Convert.ToString(row.GetValueOrDefault("IrsaliyeNo")) ?? "";
        // A NULL or empty XmlUbl column answers 409.
        var xml = row.GetValueOrDefault("XmlUbl") as byte[] is { Length: > 0 } bytes ? bytes
            : throw new CardRuleException("Kayıtlı e-irsaliye UBL arşivi bulunamadı.", 409);
        // For pdf, the viewer's HTML of the UBL is rendered to PDF. In both formats the dispatch
        // number becomes the file name.
        return format == "xml" ? new(xml, number)
            : new(await HtmlPdfRenderer.Render(DispatchElectronicViewer.Render(xml, number), configuration, ct), number);
    }

    /// <summary>A sent e-dispatch row (dbo.EIrsaliyeler) as the HTML its mail carries.</summary>
    internal static string RenderArchive(Dictionary<string, object?> document) =>
        DispatchElectronicViewer.Render(document.GetValueOrDefault("XmlUbl") as byte[] is { Length: > 0 } xml ? xml
            : throw new CardRuleException("UBL yok.", 409), Convert.ToString(document.GetValueOrDefault("IrsaliyeNo")));
}
