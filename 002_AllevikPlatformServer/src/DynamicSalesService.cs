using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The dynamic sales/purchase report's filter. From and To are whole days; Customers are customer
/// codes, Categories material categories; empty lists mean all.
/// </summary>
internal sealed record DynamicSalesFilter(bool Lines, DateTime? From, DateTime? To, string? Search, string[]? Customers,
    string[]? Categories, string[]? Materials, string[]? Salespeople, bool Hidden, string Currency, string Scope);

/// <summary>Opens the dynamic report of sales or purchases for the signed-in user and company.</summary>
internal sealed class DynamicSalesService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal DynamicSalesStore For(bool purchases) => new(menu, identities, settings, purchases);

    /// <summary>
    /// Reads a Windows pivot grid layout (XtraSerializer "PivotGrid", as PivotXmlAdapter writes it)
    /// into the web pivot's design: the visible fields of the row, column, data and filter areas in
    /// area order, as groups, columns, values and filters. Fields the screen lacks are left out.
    /// </summary>
    internal static Dictionary<string, string[]> ParseXml(string? xml, IReadOnlySet<string> fields)
    {
        System.Xml.Linq.XElement root;
        try { root = System.Xml.Linq.XElement.Parse(xml ?? ""); } catch (System.Xml.XmlException) { throw new ArgumentException("Pivot XML düzeni okunamadı."); }
        if (root.Name != "XtraSerializer") throw new ArgumentException("Pivot XML düzeni okunamadı.");
        string? P(System.Xml.Linq.XElement e, string name) => e.Elements("property").FirstOrDefault(p => (string?)p.Attribute("name") == name)?.Value;
        var items = root.Elements("property").Where(p => (string?)p.Attribute("name") == "Fields").SelectMany(p => p.Elements("property"))
            .Select(f => (Field: P(f, "FieldName") ?? "", Area: P(f, "Area") ?? "", Index: int.TryParse(P(f, "AreaIndex"), out var i) ? i : 0, Visible: P(f, "Visible") != "false"))
            .Where(f => f.Visible && fields.Contains(f.Field)).ToList();
        string[] Area(string area) => [.. items.Where(f => f.Area == area).OrderBy(f => f.Index).Select(f => f.Field).Distinct()];
        return new() { ["groups"] = Area("RowArea"), ["columns"] = Area("ColumnArea"), ["values"] = Area("DataArea"), ["filters"] = Area("FilterArea") };
    }
}

/// <summary>
/// Document lines of the company's sales (types 8, 3, 7, 9, 18, 13; outgoing lines count positive)
/// or purchases (types 1 and 11), within the user's customer, material and department scope.
/// </summary>
internal sealed class DynamicSalesStore(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, bool purchases)
{
    internal static void Validate(DynamicSalesFilter filter)
    {
        if (filter.From is not { } from || filter.To is not { } to || to < from || (to - from).TotalDays > 366)
            throw new ArgumentException("Dinamik rapor tarih aralığı en fazla bir yıl olabilir.");
        if (filter.Search?.Length > 100 || (filter.Customers?.Length ?? 0) > 100 || (filter.Categories?.Length ?? 0) > 100
            || (filter.Materials?.Length ?? 0) > 100 || (filter.Salespeople?.Length ?? 0) > 100 || string.IsNullOrEmpty(filter.Scope))
            throw new ArgumentException("Dinamik rapor seçimi geçersiz.");
    }

    /// <summary>Rows carry the report's groups (Kategori, CariAdi, MalzemeAdi, BelgePlasiyer, Ay, Tarih) and TRY measures.</summary>
    internal async Task<object> Report(DynamicSalesFilter filter, CancellationToken ct, bool assistant = false)
    {
        Validate(filter);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici!;
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, purchases ? "3-3-1" : "2-3-1"))
            throw new ErpAccessDeniedException();
        var access = await menu.CariYetkileriniYukleAsync(ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var q = new SqlCommand("", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@from", filter.From!.Value.Date);
        q.Parameters.AddWithValue("@to", filter.To!.Value.Date.AddDays(1));
        q.Parameters.AddWithValue("@search", filter.Search ?? "");
        string List(string name, string[]? values, string column) => values is not { Length: > 0 } ? "" : " AND " + column + " IN(" + string.Join(",", values.Select((v, i) =>
            { q.Parameters.AddWithValue(name + i, v); return name + i; })) + ")";
        var sign = purchases ? "d.GirisCikisKodu" : "d.GirisCikisKodu*-1";
        q.CommandText = "SELECT ISNULL(k.Adi,N'') Kategori,c.Adi CariAdi,m.Adi MalzemeAdi,ISNULL(p.Adi,N'') BelgePlasiyer,FORMAT(b.Tarih,'yyyy-MM') Ay,CAST(b.Tarih AS date) Tarih,"
            + $"SUM(d.Net*{sign}) Net,SUM(d.Brut*{sign}) Brut,SUM(d.Kdv*{sign}) KdvTutar,SUM(d.GenelTutar*{sign}) GenelTutar"
            + " FROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu"
            + " LEFT JOIN dbo.MalzemeKategorileri k ON k.SirketKodu=m.SirketKodu AND k.Kategorikodu=m.Kategorikodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=b.PlasiyerId AND p.SirketKodu=b.SirketKodu"
            + " WHERE d.SirketKodu=@company AND b.Tarih>=@from AND b.Tarih<@to AND d.Turu IN(" + (purchases ? "1,11" : "8,3,7,9,18,13") + ") AND d.GirisCikisKodu<>0"
            + " AND " + SqlAccessScope.Customer(q, access, "c") + " AND " + SqlAccessScope.Material(q, access, "m") + " AND " + SqlAccessScope.Department(q, access, "d")
            + " AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0 OR CHARINDEX(@search,c.Adi)>0)"
            + List("@customer", filter.Customers, "c.Kodu") + List("@category", filter.Categories, "k.Adi") + List("@material", filter.Materials, "m.Kodu") + List("@salesperson", filter.Salespeople, "p.Kodu")
            + (filter.Hidden ? "" : " AND (d.GizliBelge=0 OR d.GizliBelge IS NULL)")
            + " GROUP BY k.Adi,c.Adi,m.Adi,p.Adi,FORMAT(b.Tarih,'yyyy-MM'),CAST(b.Tarih AS date)";
        return new { rows = await SqlRowReader.Read(q, ct), assistant, currency = "TRY" };
    }
}
