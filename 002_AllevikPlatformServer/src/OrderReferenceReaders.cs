/*
 * Reads the pick lists an order form offers: export or import files, material or production
 * serials, material variants, packed lines and currencies. Each reader sends one parameterised
 * query, bound to the company, through SqlRowReader.Read. Table names come only from fixed choices
 * in the code, never from the request text. Where a search is taken, an empty one matches every
 * row. Several readers fetch one row beyond their limit so that an overflow can be told apart from
 * an exact fit.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The export or import files (dbo.DisTicaretIhracatFisleri / DisTicaretIthalatFisleri) an order
/// may refer to: one by id, or up to 100 whose number contains the search, within the user's
/// departments.
/// </summary>
internal static class ForeignTradeReferenceReader
{
    /// <summary>
    /// With id above zero it resolves a single file. With id zero it lists the newest files whose
    /// number contains the search.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction, int timeout,
        string? company, CustomerAccess access, string target, string search, int id, CancellationToken ct)
    {
        // An unknown target throws before any query runs.
        var table = target switch
        {
            "exports" => "DisTicaretIhracatFisleri",
            "imports" => "DisTicaretIthalatFisleri",
            _ => throw new ArgumentException("Dış ticaret türü geçersiz.")
        };
        // TOP(101) returns newest first, with ties broken by Id. A null number is read as empty,
        // so it matches only an empty search.
        var rows = await SqlRowReader.Read(connection, transaction,
            $"SELECT TOP(101) * FROM dbo.{table} WHERE SirketKodu=@company AND (@id=0 OR Id=@id) AND (@search=N'' OR CHARINDEX(@search,ISNULL([No],N''))>0) ORDER BY Tarih DESC,Id DESC",
            timeout, ct, ("@company", company), ("@id", id), ("@search", search));
        // The department check runs in memory after TOP, so fewer than 100 rows may come back even
        // when more files match. A row passes when access is unrestricted, its department is null
        // or empty, or its department is granted.
        rows = rows.Where(row => access.Unrestricted || Convert.ToString(row.GetValueOrDefault("BolumKodu")) is null or "" ||
            access.Departments.Contains(Convert.ToString(row["BolumKodu"])!)).ToList();
        // A requested id that is missing and one the user may not see both end in the same
        // access-denied exception. Either way, nothing reveals whether the file exists.
        if (id > 0 && rows.Count != 1) throw new ErpAccessDeniedException();
        // At most 100 rows go out, reduced to id, number and date.
        return rows.Take(100).Select(row => new Dictionary<string, object?>
        {
            ["id"] = row.GetValueOrDefault("Id"), ["number"] = row.GetValueOrDefault("No"), ["date"] = row.GetValueOrDefault("Tarih")
        }).ToList();
    }
}

/// <summary>
/// The serial numbers (dbo.MalzemeSeriNumaralari) or production serials
/// (dbo.UretimSeriNumaralari) of a material an order line may take: free ones, and those already
/// on the order being edited.
/// </summary>
internal static class OrderSerialReferences
{
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, string? company, CustomerAccess access,
        string target, int material, string search, int order, int type, int timeout, CancellationToken ct)
    {
        // Any target other than "production-serials" reads material serials.
        var table = target == "production-serials" ? "UretimSeriNumaralari" : "MalzemeSeriNumaralari";
        // Only free serials or those already on this order and order type are offered. For
        // example, editing order 42 of type 2 also shows serials with SiparisId 42 and SiparisTuru
        // 2. Up to 101 rows are returned as they come.
        return await SqlRowReader.Read(connection, null,
            $"SELECT TOP(101) Id id,SeriNo serial,Durumu status FROM dbo.{table} WHERE SirketKodu=@company AND MalzemeId=@material " +
            "AND (ISNULL(SiparisId,0)=0 OR (SiparisId=@order AND SiparisTuru=@type)) AND (@search=N'' OR CHARINDEX(@search,SeriNo)>0) ORDER BY SeriNo",
            timeout, ct, ("@company", company), ("@material", material), ("@order", order), ("@type", type), ("@search", search));
    }
}

/// <summary>The variants (dbo.MalzemeVaryantTablosu) of a material whose barcode contains the search.</summary>
internal static class MaterialSpecialReferenceReader
{
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction, int timeout,
        string? company, string target, int material, string search, CancellationToken ct)
    {
        // "variants" is the only target accepted.
        if (target != "variants") throw new ArgumentException("Malzeme özel seçim türü geçersiz.");
        return await SqlRowReader.Read(connection, transaction,
            "SELECT TOP(101) * FROM dbo.MalzemeVaryantTablosu WHERE SirketKodu=@company AND MalzemeId=@material AND (@search=N'' OR CHARINDEX(@search,ISNULL(Barkod,N''))>0) ORDER BY Id",
            timeout, ct, ("@company", company), ("@material", material), ("@search", search));
    }
}

/// <summary>
/// The packed lines (dbo.PaketlemeDetaylari with their package list dbo.PaketlemeListesi) a sales
/// order can take, for materials the user may see.
/// </summary>
internal static class ErpPackageSelectionReader
{
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, string? company, CustomerAccess access,
        string search, int timeout, CancellationToken ct)
    {
        // The search is matched against the package number, material code and material name joined
        // by spaces. A term can therefore match any one of them.
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT TOP(501) d.*,m.Kodu code,m.Adi name,m.BolumKodu MalzemeBolumKodu,m.YetkiKodu MalzemeYetkiKodu,p.[No] packageCode,p.Tarih packageDate,p.Aciklama packageDescription " +
            "FROM dbo.PaketlemeDetaylari d JOIN dbo.PaketlemeListesi p ON p.Id=d.PaketId AND p.SirketKodu=d.SirketKodu " +
            "JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu " +
            "WHERE d.SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,ISNULL(p.[No],N'')+N' '+ISNULL(m.Kodu,N'')+N' '+ISNULL(m.Adi,N''))>0) ORDER BY p.Tarih DESC,d.Id",
            timeout, ct, ("@company", company), ("@search", search));
        // The limit is checked before the scope filter, so it counts every matching company row.
        // Going over 500 raises an error instead of returning a cut-off list.
        if (rows.Count > 500) throw new CardRuleException("Paket seçimi 500 satırı aşıyor; aramayı daraltın.");
        // Rows are kept by the material's own authority and department codes, not the package's.
        return rows.Where(r => MaterialCardRules.InScope(access.Unrestricted, access.Codes, access.Departments,
            Convert.ToString(r.GetValueOrDefault("MalzemeYetkiKodu")) ?? "", Convert.ToString(r.GetValueOrDefault("MalzemeBolumKodu")) ?? "")).ToList();
    }
}

/// <summary>A currency of dbo.Dovizturleri.</summary>
internal sealed record ErpCurrencyOption(int Id, string Code, string Name);

/// <summary>The currencies documents may use; withLocal keeps the local currency (type 1) among them.</summary>
internal static class ErpCurrencyCatalog
{
    internal static async Task<List<ErpCurrencyOption>> Options(SqlConnection connection, SqlTransaction? transaction, int timeout,
        CancellationToken ct, bool withLocal = false)
    {
        // Type 1 is included only when @local is 1. Otherwise every other currency is listed.
        var rows = await SqlRowReader.Read(connection, transaction,
            "SELECT DovizTuru,[MerkezBankasıKodu] Code FROM dbo.Dovizturleri WHERE @local=1 OR DovizTuru<>1 ORDER BY DovizTuru",
            timeout, ct, ("@local", withLocal));
        return rows.Select(row => new ErpCurrencyOption(Convert.ToInt32(row["DovizTuru"]), Convert.ToString(row["Code"]) ?? "",
            Convert.ToString(row["Code"]) ?? "")).ToList();
    }
}
