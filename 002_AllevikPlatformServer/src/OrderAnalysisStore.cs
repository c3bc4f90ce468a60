using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The order analyses' row scope as SQL text over orders "b" (dbo.Siparisler). Values are written
/// as escaped N'' literals, because the fragments go into statements built by the caller.
/// </summary>
internal sealed class OrderAnalysisStore(SqlConnection connection, string company, int timeout, CustomerAccess access, int userId = 0, bool ownOnly = false, bool hideUnapproved = false)
{
    static string List(IEnumerable<string> values) => string.Join(',', values.Select(v => "N'" + v.Replace("'", "''") + "'"));

    /// <summary>
    /// Departments and authority codes of the order and its customer, hidden customer types, the
    /// company's own-records-only flag and the unapproved mobile orders flag.
    /// </summary>
    internal string OrderScope()
    {
        var parts = new List<string>();
        if (!access.Unrestricted)
        {
            parts.Add(ControlDepartments("b"));
            var codes = List(access.Codes);
            parts.Add("(b.YetkiKodu IS NULL OR b.YetkiKodu=N''" + (codes.Length > 0 ? " OR b.YetkiKodu IN(" + codes + ")" : "") + ")");
            parts.Add("NOT EXISTS(SELECT 1 FROM dbo.Cariler oc WHERE oc.CariId=b.CariId AND oc.SirketKodu=b.SirketKodu AND (" +
                (codes.Length > 0 ? "(oc.YetkiKodu<>N'' AND oc.YetkiKodu NOT IN(" + codes + "))" : "ISNULL(oc.YetkiKodu,N'')<>N''") +
                (access.HiddenTypes.Any() ? " OR oc.Turu IN(" + string.Join(',', access.HiddenTypes.Select(t => ((int)t).ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")" : "") + "))");
        }
        if (ownOnly && userId > 0) parts.Add("(b.EkleyenKullaniciId=" + userId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " OR b.EkleyenKullaniciId IS NULL)");
        if (hideUnapproved) parts.Add("(ISNULL(b.MobilSiparis,0)=0 OR b.Onaylandi=1)");
        return parts.Count == 0 ? "1=1" : string.Join(" AND ", parts);
    }

    /// <summary>
    /// The department condition on the given alias; an unrestricted user gets 1=1 and a user with
    /// no department 1=0.
    /// </summary>
    internal string ControlDepartments(string alias)
    {
        if (access.Unrestricted) return "1=1";
        var departments = List(access.Departments);
        return departments.Length == 0 ? "1=0" : alias + ".BolumKodu IN(" + departments + ")";
    }

    /// <summary>The company's warehouses the stock analysis may be limited to.</summary>
    internal Task<List<Dictionary<string, object?>>> AnalysisWarehouses(CancellationToken ct) =>
        SqlRowReader.Read(connection, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",
            timeout, ct, ("@company", company));

    /// <summary>
    /// Per material on the orders dated in the range and within the order scope: the ordered, the
    /// delivered and the still open main quantity, beside the stock in the chosen warehouses
    /// (every warehouse when none is chosen). Hidden prices leave the open amount out.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> StockAnalysis(OrderStockAnalysisInput input, bool hidePrices, CancellationToken ct)
    {
        var warehouses = input.Warehouses.Where(w => !string.IsNullOrWhiteSpace(w)).ToArray();
        var depots = warehouses.Length == 0 ? "" : " AND h.AmbarKodu IN(" + List(warehouses) + ")";
        return SqlRowReader.Read(connection, null,
            "SELECT m.MalzemeId,m.Kodu,m.Adi,m.Brm1,SUM(d.AnaMiktari) Siparis,SUM(ISNULL(d.GerceklesenAnaMiktari,0)) Gerceklesen," +
            "SUM(d.AnaMiktari-ISNULL(d.GerceklesenAnaMiktari,0)) Bekleyen" + (hidePrices ? "" : ",SUM(d.Net) Tutar") + "," +
            "(SELECT ISNULL(SUM(CASE WHEN h.GirisCikisKodu=1 THEN h.AnaMiktari ELSE -h.AnaMiktari END),0) FROM dbo.BelgeDetaylari h " +
            "WHERE h.MalzemeId=m.MalzemeId AND h.SirketKodu=@company" + depots + ") Stok " +
            "FROM dbo.Siparisler b JOIN dbo.SiparisDetaylari d ON d.SiparisId=b.SiparisId AND d.SirketKodu=b.SirketKodu " +
            "JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=b.SirketKodu " +
            "WHERE b.SirketKodu=@company AND b.Tarih>=@from AND b.Tarih<@to AND (@type=0 OR m.Turu=@type) AND " + OrderScope() +
            " GROUP BY m.MalzemeId,m.Kodu,m.Adi,m.Brm1 ORDER BY m.Kodu",
            timeout, ct, ("@company", company), ("@from", input.From.Date), ("@to", input.To.Date.AddDays(1)), ("@type", input.MaterialType));
    }
}
