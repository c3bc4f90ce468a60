<%@ Application Language="C#" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        DevExpress.XtraReports.Web.Extensions.ReportStorageWebExtension.RegisterExtensionGlobal(new Allevik.ReportDesigner.ScopedReportStorage());
        DevExpress.XtraReports.Web.ReportDesigner.DefaultReportDesignerContainer.Register<DevExpress.XtraReports.Web.ReportDesigner.Services.ReportDesignerExceptionHandler, Allevik.ReportDesigner.ScopedDesignerErrors>();
    }
</script>
