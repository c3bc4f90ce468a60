/*
 * Maps a report class name to the template file it loads.
 */
namespace Allevik.Platform.Server;

internal static class ErpStandardReportTemplates
{
    internal static readonly string[] Classes=["XtraReportFatura","XtraReportSiparis","XtraReportAyrintiliTahsiledilecekler","XtraReportAyrintiliOdeneceklercekler","XtraReportKasaDurumu","XtraReportKasaIslemFisi","XtraReportKasaBakiye","XtraReportCariExtre","XtraReportCariHesapMutabakat","XtraReportCariHesapBaBsMutabakat","XtraReportMalzemeEtiket","XtraReportLotYazdir","XtraReportCekBordrosu","XtraReportSenetBordrosu","XtraReportSenet","XtraReportCeklistesi","XtraReportSenetListesi"];
    /// <summary>
    /// Only two classes have fixed names; other listed classes get a prefixed name, for example
    /// "erp-standard-XtraReportKasaBakiye.repx". Matching is ordinal and case-sensitive, and
    /// unlisted names give null.
    /// </summary>
    internal static string? FileName(string reportClass) => reportClass switch
    {
        "XtraReportFatura" => "invoice.repx",
        "XtraReportSiparis" => "order.repx",
        _ when Classes.Contains(reportClass,StringComparer.Ordinal) => "erp-standard-"+reportClass+".repx",
        _ => null
    };
}
