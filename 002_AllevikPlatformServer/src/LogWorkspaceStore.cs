using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>The navigation log's unlock password.</summary>
internal sealed record LogWorkspaceUnlock(string? Password);

/// <summary>
/// A log list's filters with the screen's scope: the period, a user (0 = all), a record source
/// with its add/edit flags (webapp reads Add as errors only), a plate and passage type, and the
/// navigation unlock token.
/// </summary>
internal sealed record LogWorkspaceQuery(string Scope, DateTime From, DateTime To, int UserId = 0, string? Source = null, bool Add = false,
    bool Edit = false, string? Plate = null, string? Type = null, string Token = "");

/// <summary>A log entry (users) or a passage (passages) whose detail is asked, with the screen's scope.</summary>
internal sealed record LogWorkspaceDetail(int Id, string Scope);

/// <summary>
/// The log tables the log workspace reads. dbo.Log (the ERP activity log) and dbo.Kullanicilar are
/// the ones the rest of the server uses; the error, commerce, navigation and passage tables and
/// their columns are guesses, marked where they are used. Users, errors and commerce take times
/// (to exclusive); navigation, passages and records take whole days (to inclusive).
/// </summary>
internal sealed class LogWorkspaceStore(SqlConnection connection, string? company, int timeout)
{
    Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, null, sql, timeout, ct, [.. args, ("@company", company)]);

    internal Task<List<Dictionary<string, object?>>> Users(CancellationToken ct) =>
        Rows("SELECT ID Id,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar ORDER BY AdiSoyadi,ID", ct);

    /// <summary>Guess: the passage log dbo.GecisLoglari (system database) with its type column GecisTuru.</summary>
    internal Task<List<Dictionary<string, object?>>> PassageTypes(CancellationToken ct) =>
        Rows("SELECT DISTINCT GecisTuru FROM dbo.GecisLoglari WHERE GecisTuru IS NOT NULL ORDER BY GecisTuru", ct);

    internal Task<List<Dictionary<string, object?>>> Classic(string mode, DateTime from, DateTime to, int userId, CancellationToken ct) =>
        Rows(mode switch
        {
            "users" => "SELECT Id,Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,Ekleme,Degistirme,Silme FROM dbo.Log",
            // Guess: the ERP's error log and e-commerce log tables, each with Id, Tarih, KullaniciId and SirketKodu.
            "errors" => "SELECT * FROM dbo.HataLoglari",
            "commerce" => "SELECT * FROM dbo.EticaretLoglari",
            _ => throw new ArgumentException("Geçersiz log ekranı.")
        } + " WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<@to AND (@user=0 OR KullaniciId=@user) ORDER BY Tarih DESC,Id DESC", ct,
            ("@from", from), ("@to", to), ("@user", userId));

    /// <summary>Guess: dbo.GezinmeLoglari, one row per screen visit with its working time in CalismaZamaniSaniye.</summary>
    internal Task<List<Dictionary<string, object?>>> Navigation(DateTime from, DateTime to, CancellationToken ct) =>
        Rows("SELECT * FROM dbo.GezinmeLoglari WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<DATEADD(day,1,@to) ORDER BY Tarih DESC,Id DESC", ct,
            ("@from", from), ("@to", to));

    /// <summary>Guess: dbo.GecisLoglari (system database, shared by the companies) with Plaka and GecisTuru.</summary>
    internal Task<List<Dictionary<string, object?>>> Passages(DateTime from, DateTime to, string plate, string type, CancellationToken ct) =>
        Rows("SELECT * FROM dbo.GecisLoglari WHERE Tarih>=@from AND Tarih<DATEADD(day,1,@to) AND (@plate=N'' OR CHARINDEX(@plate,Plaka)>0) AND (@type=N'' OR GecisTuru=@type) ORDER BY Tarih DESC,Id DESC", ct,
            ("@from", from), ("@to", to), ("@plate", plate), ("@type", type));

    /// <summary>Guess: dbo.GecisOkumalari, the plate readings of a passage by GecisId.</summary>
    internal Task<List<Dictionary<string, object?>>> Reading(int id, CancellationToken ct) =>
        Rows("SELECT * FROM dbo.GecisOkumalari WHERE GecisId=@id ORDER BY Tarih,Id", ct, ("@id", id));

    /// <summary>The record's previous version kept with its ERP log entry.</summary>
    internal async Task<byte[]?> Previous(int id, CancellationToken ct) =>
        (await Rows("SELECT OncekiHaliHtml FROM dbo.Log WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault()?.GetValueOrDefault("OncekiHaliHtml") as byte[];

    /// <summary>
    /// The records of the chosen source (every source when blank) added and/or changed in the
    /// period. A source whose table lacks the stamps is listed as unavailable.
    /// </summary>
    internal async Task<(List<Dictionary<string, object?>>, List<string>)> Records(DateTime from, DateTime to, string source, bool add, bool edit, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        var unavailable = new List<string>();
        foreach (var s in LogWorkspaceRules.Sources.Where(s => source == "" || s.Name == source))
        {
            string table = "dbo." + s.Table;
            if ((await Rows("SELECT COL_LENGTH(@table,'EklemeTarihi') a,COL_LENGTH(@table,'DegistirmeTarihi') b", ct, ("@table", table))).Single().Values.Any(v => v is null))
            {
                unavailable.Add(s.Name);
                continue;
            }
            rows.AddRange(await Rows("SELECT @source Kaynak,* FROM " + table + " WHERE SirketKodu=@company AND ((@add=1 AND EklemeTarihi>=@from AND EklemeTarihi<DATEADD(day,1,@to)) OR (@edit=1 AND DegistirmeTarihi>=@from AND DegistirmeTarihi<DATEADD(day,1,@to))) ORDER BY ISNULL(DegistirmeTarihi,EklemeTarihi) DESC", ct,
                ("@source", s.Name), ("@from", from), ("@to", to), ("@add", add), ("@edit", edit)));
        }
        return (rows, unavailable);
    }
}
