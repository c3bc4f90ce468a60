namespace Allevik.Platform.Server;

/// <summary>
/// The blank free report layout (XtraReportBosSerbestRapor): an A4 report with top margin, detail
/// and bottom margin bands and no controls, in the XtraReports layout XML form.
/// </summary>
internal static class CompanyCreditCardReportTemplate
{
    private const string Layout =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
        "<XtraReportsLayoutSerializer SerializerVersion=\"24.1.0.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"XtraReportBosSerbestRapor\" DisplayName=\"Serbest Rapor\" Margins=\"35, 35, 35, 35\" PaperKind=\"A4\" PageWidth=\"827\" PageHeight=\"1169\" Version=\"24.1\" DataMember=\"\">\n" +
        "  <Bands>\n" +
        "    <Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"35\" />\n" +
        "    <Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"24\" />\n" +
        "    <Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"35\" />\n" +
        "  </Bands>\n" +
        "</XtraReportsLayoutSerializer>\n";
    internal static byte[] Bytes() => System.Text.Encoding.UTF8.GetBytes(Layout);
}
