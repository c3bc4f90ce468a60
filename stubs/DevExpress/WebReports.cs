// Stand-in for DevExpress.XtraReports.Web (the web report designer, its report storage extension,
// exception handlers and the document viewer's logger and authorization services; DevExpress is not
// served by any registry). The designer shows the stored layout XML in an editor, saves it back
// through the registered storage and previews it as its printed HTML through the viewer's registered
// services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraPrinting
{
    public class ExportOptions { }
    public class PrintingSystemBase { }
}

namespace DevExpress.XtraReports.Web
{
    public class CachedReportSourceWeb { }

    /// <summary>Opens one storage URL; a postback of the editor's XML is saved through the storage, or
    /// previewed.</summary>
    public class ASPxReportDesigner : WebControl
    {
        private string url, message, preview;
        public ASPxReportDesigner() : base(HtmlTextWriterTag.Div) { }
        public string ClientInstanceName { get; set; }
        public void OpenReport(string reportUrl) { url = reportUrl; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string layout = Page.IsPostBack ? Page.Request.Form[UniqueID + "$layout"] : null;
            if (layout == null) return;
            if (Page.Request.Form[UniqueID + "$preview"] != null) { Preview(layout); return; }
            try
            {
                var storage = Extensions.ReportStorageWebExtension.Registered;
                if (!storage.CanSetData(url)) throw new HttpException(403, "The report URL can't be saved.");
                using (var report = new XtraReport())
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(layout)))
                {
                    report.LoadLayoutFromXml(stream, true);
                    storage.SetData(report, url);
                }
                message = "Saved.";
            }
            catch (Exception ex)
            {
                Page.Response.StatusCode = ex is HttpException http ? http.GetHttpCode() : 500;
                message = ReportDesigner.DefaultReportDesignerContainer.Resolve<ReportDesigner.Services.ReportDesignerExceptionHandler>().GetExceptionMessage(ex);
            }
        }

        /// <summary>The document viewer's part: the edited layout is opened and built as the viewer does,
        /// asking the registered authorization and operation logger (which may bind the report's data),
        /// and shown as its printed HTML; a failure goes through the registered exception handler.</summary>
        private void Preview(string layout)
        {
            var authorization = WebDocumentViewer.DefaultWebDocumentViewerContainer.Resolve<WebDocumentViewer.IWebDocumentViewerAuthorizationService>();
            var logger = WebDocumentViewer.DefaultWebDocumentViewerContainer.Resolve<WebDocumentViewer.WebDocumentViewerOperationLogger>() ?? new WebDocumentViewer.WebDocumentViewerOperationLogger();
            try
            {
                string documentId = Guid.NewGuid().ToString("N");
                if (authorization != null && !(authorization.CanCreateReport() && authorization.CanCreateDocument())) throw new UnauthorizedAccessException();
                using (var report = new XtraReport())
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(layout)))
                using (var html = new MemoryStream())
                {
                    report.LoadLayoutFromXml(stream, true);
                    logger.ReportOpening(url, documentId, report);
                    var properties = new WebDocumentViewer.ReportBuildProperties();
                    Action built = logger.BuildStarting(url, report, properties);
                    logger.BuildStarted(url, documentId, properties);
                    report.ExportToHtml(html);
                    built?.Invoke();
                    if (authorization != null && !authorization.CanReadDocument(documentId)) throw new UnauthorizedAccessException();
                    preview = Encoding.UTF8.GetString(html.ToArray());
                }
            }
            catch (Exception ex)
            {
                Page.Response.StatusCode = ex is UnauthorizedAccessException ? 403 : 500;
                message = (WebDocumentViewer.DefaultWebDocumentViewerContainer.Resolve<WebDocumentViewer.WebDocumentViewerExceptionHandler>() ?? new WebDocumentViewer.WebDocumentViewerExceptionHandler()).GetExceptionMessage(ex);
            }
        }

        /// <summary>
        /// Shows the stored layout as raw XML in a textarea with Save and Preview buttons;
        /// DevExpress's designer is instead a client-side visual editor that loads and saves
        /// layouts through its own requests.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            string xml;
            // Whatever the registered storage's GetData throws for this URL (the base class throws
            // NotSupportedException) escapes from rendering, since nothing here catches it.
            using (var reader = new StreamReader(new MemoryStream(Extensions.ReportStorageWebExtension.Registered.GetData(url)), Encoding.UTF8)) xml = reader.ReadToEnd();
            if (message != null) writer.Write("<p role='status'>" + HttpUtility.HtmlEncode(message) + "</p>");
            writer.Write("<textarea name='" + UniqueID + "$layout' rows='30' cols='120'>" + HttpUtility.HtmlEncode(xml) + "</textarea>");
            writer.Write("<input type='submit' name='" + UniqueID + "$save' value='Save'> <input type='submit' name='" + UniqueID + "$preview' value='Preview'>");
            if (preview != null) writer.Write("<iframe title='Preview' width='100%' height='480' srcdoc=\"" + HttpUtility.HtmlAttributeEncode(preview) + "\"></iframe>");
        }
    }
}

namespace DevExpress.XtraReports.Web.Extensions
{
    public abstract class ReportStorageWebExtension
    {
        private static ReportStorageWebExtension registered;
        internal static ReportStorageWebExtension Registered => registered ?? throw new InvalidOperationException("No report storage is registered.");
        public static void RegisterExtensionGlobal(ReportStorageWebExtension extension) { registered = extension; }
        public virtual bool IsValidUrl(string url) => false;
        public virtual bool CanSetData(string url) => false;
        public virtual Dictionary<string, string> GetUrls() => new Dictionary<string, string>();
        public virtual byte[] GetData(string url) => throw new NotSupportedException();
        public virtual void SetData(XtraReport report, string url) => throw new NotSupportedException();
        public virtual string SetNewData(XtraReport report, string defaultUrl) => throw new NotSupportedException();
    }
}

namespace DevExpress.XtraReports.Web.ReportDesigner
{
    /// <summary>The designer's service registrations: a registered type replaces the default one.</summary>
    public static class DefaultReportDesignerContainer
    {
        private static readonly Dictionary<Type, Type> services = new Dictionary<Type, Type>();
        public static void Register<TService, TImplementation>() where TImplementation : TService, new() { lock (services) services[typeof(TService)] = typeof(TImplementation); }
        internal static T Resolve<T>() where T : new() { lock (services) return services.TryGetValue(typeof(T), out Type type) ? (T)Activator.CreateInstance(type) : new T(); }
    }
}

namespace DevExpress.XtraReports.Web.ReportDesigner.Services
{
    public class ReportDesignerExceptionHandler
    {
        public virtual string GetUnknownExceptionMessage(Exception error) => "Internal Server Error";
        public virtual string GetFaultExceptionMessage(System.ServiceModel.FaultException error) => error.Message;
        public virtual string GetExceptionMessage(Exception error) => error is System.ServiceModel.FaultException fault ? GetFaultExceptionMessage(fault) : GetUnknownExceptionMessage(error);
    }
}

namespace DevExpress.XtraReports.Web.ClientControls
{
    public class ExportedDocument { }
}

namespace DevExpress.XtraReports.Web.WebDocumentViewer
{
    using DevExpress.XtraPrinting;
    using DevExpress.XtraReports.Web.ClientControls;

    public class DocumentCreationException : Exception { public DocumentCreationException(string message, Exception inner) : base(message, inner) { } }
    public class ReportBuildProperties { }

    public class WebDocumentViewerExceptionHandler
    {
        public virtual string GetExceptionMessage(Exception error) => "Internal Server Error";
        public virtual string GetDocumentCreationExceptionMessage(DocumentCreationException error) => error.Message;
    }

    public interface IWebDocumentViewerAuthorizationService
    {
        bool CanCreateDocument(); bool CanCreateReport();
        bool CanReadDocument(string id); bool CanReadReport(string id);
        bool CanReleaseDocument(string id); bool CanReleaseReport(string id);
    }

    public interface IExportingAuthorizationService { bool CanReadExportedDocument(string id); }

    /// <summary>The document viewer's service registrations; an unregistered service keeps the default behaviour.</summary>
    public static class DefaultWebDocumentViewerContainer
    {
        private static readonly Dictionary<Type, Type> services = new Dictionary<Type, Type>();
        public static void Register<TService, TImplementation>() where TImplementation : TService, new() { lock (services) services[typeof(TService)] = typeof(TImplementation); }
        internal static T Resolve<T>() where T : class { lock (services) return services.TryGetValue(typeof(T), out Type type) ? (T)Activator.CreateInstance(type) : null; }
    }

    public class WebDocumentViewerOperationLogger
    {
        public virtual void ReportOpening(string reportId, string documentId, XtraReport report) { }
        public virtual void ReportOpening(string reportId, string reportUrl, string documentId, XtraReport report) { }
        public virtual void ReportOpening(string reportId, string reportUrl, string documentId, XtraReport report, CachedReportSourceWeb cachedReportSource) { }
        public virtual void ReportLoadedFromLayout(string reportId, XtraReport report) { }
        public virtual void ReportLoadedFromLayout(string reportId, XtraReport report, out CachedReportSourceWeb cachedReportSource) { cachedReportSource = null; }
        public virtual Action BuildStarting(string reportId, XtraReport report, ReportBuildProperties buildProperties) => null;
        public virtual void BuildStarted(string reportId, string documentId, ReportBuildProperties buildProperties) { }
        public virtual void BuildStarted(string reportId, string reportUrl, string documentId, ReportBuildProperties buildProperties) { }
        /// <summary>
        /// As in DevExpress, the default just runs the synchronous export it is handed and returns
        /// that result.
        /// </summary>
        public virtual ExportedDocument ExportDocumentStarting(string documentId, string asyncExportOperationId, string format, ExportOptions options, PrintingSystemBase printingSystem, Func<ExportedDocument> doExportSynchronously) => doExportSynchronously();
        public virtual void CustomizeExportDocumentOnFinish(string documentId, string exportOperationId, ExportedDocument exportedDocument) { }
    }
}
