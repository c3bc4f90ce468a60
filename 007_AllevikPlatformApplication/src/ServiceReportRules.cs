namespace Allevik.Platform.Application;

/// <summary>
/// A system report over the sales documents: its program code and title, the document table and
/// key it reads, the document types it adds and those it subtracts (returns).
/// </summary>
public sealed record ServiceReportDefinition(string Code, string Title, string Table, string Key, int[] Types, int[] Returns);

/// <summary>
/// The system reports printed from the server: the salesperson summary (2-3-14) over sales
/// invoices less sales returns, and the received order report (2-3-15) over received orders.
/// </summary>
public static class ServiceReportRules
{
    private static readonly ServiceReportDefinition[] Reports =
    [
        new("2-3-14", "Satış Tems(Plasiyer) Özet Raporu", "Belgeler", "BelgeId", [7, 8, 9, 10], [3]),
        new("2-3-15", "Alınan Sipariş Raporu", "Siparisler", "SiparisId", [2], []),
    ];

    public static ServiceReportDefinition Get(string code) =>
        Reports.SingleOrDefault(r => r.Code == code) ?? throw new ArgumentException("Sistem raporu tanımsız.");

    /// <summary>
    /// A known code, a range inside SQL Server's dates with From not after To, at most 500
    /// non-blank customer and salesperson codes, and a group and search of at most 100 characters.
    /// </summary>
    public static void Validate(ServiceReportRequest request)
    {
        Get(request.Code);
        if (request.From.Year < 1753 || request.To.Year > 9998 || request.From > request.To)
            throw new ArgumentException("Rapor için geçerli bir tarih aralığı seçin.");
        if (request.Customers is null || request.Salespeople is null || request.Customers.Length > 500 || request.Salespeople.Length > 500
            || request.Customers.Concat(request.Salespeople).Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Cari veya plasiyer seçimi geçersiz.");
        if (request.Group?.Length > 100 || request.Search?.Length > 100)
            throw new ArgumentException("Grup veya arama metni en fazla 100 karakter olabilir.");
    }
}
