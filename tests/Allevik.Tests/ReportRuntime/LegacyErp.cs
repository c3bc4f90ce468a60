// A stand-in for the legacy ERP executable whose report classes the "template" job instantiates:
// compiled by the tests with mcs against the DevExpress stand-in.
namespace ObroTia
{
    public class XtraReportCariExtre : DevExpress.XtraReports.UI.XtraReport
    {
        public XtraReportCariExtre()
        {
            Name = "XtraReportCariExtre";
            var detail = new DevExpress.XtraReports.UI.DetailBand();
            var label = new DevExpress.XtraReports.UI.XRLabel { Name = "borc" };
            label.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[Borc]"));
            detail.Controls.Add(label);
            Bands.Add(detail);
            DataSource = new System.Data.DataSet("CariExtre");
            DataMember = "Hareketler";
        }
    }
}
