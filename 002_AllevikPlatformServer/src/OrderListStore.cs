using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Lists one kind's orders (dbo.Siparisler) with their customer, one page at a time, within the
/// caller's order scope, the way InvoiceListingStore lists invoices.
/// </summary>
internal sealed class OrderListStore(SqlConnection connection, string company, int timeout)
{
    /// <summary>The list's columns a grid filter may name; the list sorts on these and Tarih.</summary>
    internal static readonly Dictionary<string, string> Fields = new()
    {
        ["SiparisId"] = "number", ["No"] = "text", ["BelgeNo"] = "text", ["CariKodu"] = "text", ["CariAdi"] = "text",
        ["BolumKodu"] = "text", ["Aciklama"] = "text", ["Ozelkod"] = "text", ["Durumu"] = "number",
        ["GerceklesmeDurumu"] = "number", ["GenelToplam"] = "number", ["DovizGenelToplam"] = "number"
    };

    /// <summary>A bad page, sort, search, date range, source or grid filter is an ArgumentException.</summary>
    internal static void Validate(OrderRequest r)
    {
        if (r.Page is < 1 or > 100000 || r.PageSize is < 1 or > 100 || r.Search?.Length > 100 || !(Fields.ContainsKey(r.Sort) || r.Sort == "Tarih")
            || r.From > r.To || r.To == DateOnly.MaxValue || r.Source is not ("all" or "manual" or "mobile" or "import"))
            throw new ArgumentException("Sipariş listesi sorgusu geçersiz.");
        GridFilters.Parse(r.Filters, Fields);
    }

    /// <summary>
    /// Orders still held as quotes are left out, and merged ones unless HideMerged is off. Source
    /// "mobile" keeps the orders sent from the mobile app, "import" the imported ones, "manual" the
    /// rest. PendingConversion keeps the open orders not yet fully dispatched or invoiced (the
    /// pending-order console's condition); CommercialInvoice the orders on an export voucher, whose
    /// commercial invoice ExportVoucherReportStore prints. scope is the caller's SQL over "b".
    /// </summary>
    internal static void Configure(SqlCommand q, OrderMode mode, OrderRequest r, string scope, string company)
    {
        Validate(r);
        q.Parameters.AddWithValue("@company", company);
        q.Parameters.AddWithValue("@type", mode.Type);
        q.Parameters.Add("@from", SqlDbType.DateTime2).Value = (object?)r.From?.ToDateTime(TimeOnly.MinValue) ?? DBNull.Value;
        q.Parameters.Add("@to", SqlDbType.DateTime2).Value = (object?)r.To?.AddDays(1).ToDateTime(TimeOnly.MinValue) ?? DBNull.Value;
        q.Parameters.AddWithValue("@search", r.Search?.Trim() ?? "");
        var source = r.Source switch
        {
            "mobile" => " AND b.MobilSiparis=1",
            "import" => " AND b.Aktarim=1",
            "manual" => " AND ISNULL(b.MobilSiparis,0)=0 AND ISNULL(b.Aktarim,0)=0",
            _ => ""
        };
        if (r.HideMerged) source += " AND ISNULL(b.Birlestirilmis,0)=0";
        if (r.PendingConversion) source += " AND b.Durumu=0 AND ISNULL(b.GerceklesmeDurumu,0) IN(0,2)";
        if (r.CommercialInvoice) source += " AND ISNULL(b.IhracatId,0)>0";
        var filters = GridSqlFilters.Build(r.Filters, q, Fields);
        q.Parameters.AddWithValue("@offset", (r.Page - 1) * r.PageSize);
        q.Parameters.AddWithValue("@size", r.PageSize);
        var direction = r.Descending ? "DESC" : "ASC";
        q.CommandText = $"""
            SELECT COUNT(*) OVER() Toplam,x.* FROM (SELECT b.SiparisId,b.Turu,b.No,b.BelgeNo,b.Tarih,b.IstenilenTeslimTarihi,b.CariId,c.Kodu CariKodu,c.Adi CariAdi,
             b.BolumKodu,b.Aciklama,b.Ozelkod,b.Durumu,b.GerceklesmeDurumu,b.GenelToplam,b.DovizTuru,b.DovizGenelToplam,b.MobilSiparis,b.Onaylandi,b.GizliBelge
            FROM dbo.Siparisler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
            WHERE b.SirketKodu=@company AND b.Turu=@type AND (@from IS NULL OR b.Tarih>=@from) AND (@to IS NULL OR b.Tarih<@to)
             AND (ISNULL(b.TeklifDurumunda,0)=0 OR b.SiparisDurumunda=1) AND {scope}{source}
             AND (@search=N'' OR CHARINDEX(@search,b.No)>0 OR CHARINDEX(@search,b.BelgeNo)>0 OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,c.Adi)>0)) x
            WHERE {filters}
            ORDER BY [{r.Sort}] {direction},SiparisId {direction} OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY
            """;
    }

    /// <summary>The page's rows and the count of every row the request matches.</summary>
    internal async Task<object> Read(OrderMode mode, OrderRequest r, string scope, CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        Configure(q, mode, r, scope, company);
        var rows = await SqlRowReader.Read(q, ct);
        var total = rows.Count == 0 ? 0 : Convert.ToInt32(rows[0]["Toplam"]);
        foreach (var row in rows) row.Remove("Toplam");
        return new { items = rows, total };
    }
}
