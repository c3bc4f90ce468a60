<%@ Application Language="C#" %>
<%@ Import Namespace="DevExpress.XtraReports.Web.WebDocumentViewer" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        DevExpress.XtraReports.Web.Extensions.ReportStorageWebExtension.RegisterExtensionGlobal(new Allevik.ReportDesigner.ScopedReportStorage());
        DevExpress.XtraReports.Web.ReportDesigner.DefaultReportDesignerContainer.Register<DevExpress.XtraReports.Web.ReportDesigner.Services.ReportDesignerExceptionHandler, Allevik.ReportDesigner.ScopedDesignerErrors>();
        // The designer's preview (the document viewer): preview ids bound to the session, its data bound by BindPreview, errors recorded.
        DefaultWebDocumentViewerContainer.Register<WebDocumentViewerOperationLogger, Allevik.ReportDesigner.ScopedPreviewAuthorization>();
        DefaultWebDocumentViewerContainer.Register<IWebDocumentViewerAuthorizationService, Allevik.ReportDesigner.ScopedPreviewAuthorization>();
        DefaultWebDocumentViewerContainer.Register<IExportingAuthorizationService, Allevik.ReportDesigner.ScopedPreviewAuthorization>();
        DefaultWebDocumentViewerContainer.Register<WebDocumentViewerExceptionHandler, Allevik.ReportDesigner.ScopedViewerErrors>();
    }
</script>
