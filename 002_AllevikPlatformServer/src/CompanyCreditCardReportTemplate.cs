namespace Allevik.Platform.Server;

/// <summary>
/// The blank free report (XtraReportBosSerbestRapor): an empty A4 layout with top margin, detail
/// and bottom margin bands, the start for designs built on any snapshot.
/// </summary>
internal static class CompanyCreditCardReportTemplate
{
    internal static byte[] Bytes() => System.Text.Encoding.UTF8.GetBytes(
        "<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"XtraReportBosSerbestRapor\" DisplayName=\"Serbest Rapor\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Version=\"24.1\">" +
        "<Bands><Item1 Ref=\"2\" ControlType=\"TopMarginBand\" Name=\"TopMargin\" HeightF=\"50\" /><Item2 Ref=\"3\" ControlType=\"DetailBand\" Name=\"Detail\" HeightF=\"100\" /><Item3 Ref=\"4\" ControlType=\"BottomMarginBand\" Name=\"BottomMargin\" HeightF=\"50\" /></Bands>" +
        "</XtraReportsLayoutSerializer>");
}
