// Stand-in for DevExpress.DashboardWeb (the web dashboard control and its storage interface;
// DevExpress is not served by any registry): loads the dashboard XML from its storage, shows its
// items and the rows each data source loads, and in designer mode edits the XML and saves it back
// through the storage (the client's saveDashboard extension posts the editor). It runs no SQL: a
// data source's rows come only from DataLoading, so the connection provider is taken and never asked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using DevExpress.DataAccess.Web;

namespace DevExpress.DashboardWeb
{
    public enum WorkingMode { Designer, Viewer, ViewerOnly }

    public sealed class DashboardInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    public interface IDashboardStorage
    {
        IEnumerable<DashboardInfo> GetAvailableDashboardsInfo();
        XDocument LoadDashboard(string dashboardID);
        void SaveDashboard(string dashboardID, XDocument dashboard);
    }

    public sealed class DataLoadingWebEventArgs : EventArgs
    {
        internal DataLoadingWebEventArgs(string dashboardId, string dataSourceName) { DashboardId = dashboardId; DataSourceName = dataSourceName; }
        public string DashboardId { get; }
        public string DataSourceName { get; }
        public object Data { get; set; }
    }

    public sealed class DataSourceCacheKey { public IDictionary<string, string> CustomData { get; } = new Dictionary<string, string>(); }
    public sealed class DataSourceCacheKeyCreatedEventArgs : EventArgs { public DataSourceCacheKey Key { get; } = new DataSourceCacheKey(); }

    public class ASPxDashboard : WebControl
    {
        private static readonly Dictionary<string, object> cache = new Dictionary<string, object>();
        private IDashboardStorage storage;
        public ASPxDashboard() : base(HtmlTextWriterTag.Div) { }
        public string ClientInstanceName { get; set; }
        public bool UseDashboardConfigurator { get; set; }
        public WorkingMode WorkingMode { get; set; }
        public bool AllowCreateNewDashboard { get; set; }
        public bool AllowOpenDashboard { get; set; }
        public bool EnableSqlDataSource { get; set; }
        public bool EnableJsonDataSource { get; set; }
        public bool EnableOlapDataSource { get; set; }
        public bool EnableFederationDataSource { get; set; }
        public bool AllowExecutingCustomSql { get; set; }
        public bool DataSourceCacheEnabled { get; set; }
        public string InitialDashboardId { get; set; }
        public event EventHandler<DataLoadingWebEventArgs> DataLoading;
        public event EventHandler<DataSourceCacheKeyCreatedEventArgs> DataSourceCacheKeyCreated;
        public void SetDashboardStorage(IDashboardStorage dashboardStorage) { storage = dashboardStorage; }
        public void SetConnectionStringsProvider(IDataSourceWizardConnectionStringsProvider provider) { }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Edited dashboard XML comes back as an ordinary form postback of the designer's
            // textarea and is saved under InitialDashboardId in this stub; DevExpress instead
            // saves from its client-side designer through its own request handling.
            string xml = Page.IsPostBack ? Page.Request.Form[UniqueID + "$xml"] : null;
            if (xml != null) storage.SaveDashboard(InitialDashboardId, XDocument.Parse(xml));
        }

        private object DataFor(string name)
        {
            string key = null;
            if (DataSourceCacheEnabled)
            {
                var created = new DataSourceCacheKeyCreatedEventArgs();
                DataSourceCacheKeyCreated?.Invoke(this, created);
                key = InitialDashboardId + "|" + name + "|" + string.Join("|", created.Key.CustomData.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
                lock (cache) if (cache.TryGetValue(key, out object cached)) return cached;
            }
            var args = new DataLoadingWebEventArgs(InitialDashboardId, name);
            DataLoading?.Invoke(this, args);
            if (key != null) lock (cache) cache[key] = args.Data;
            return args.Data;
        }

        /// <summary>
        /// Renders the title, a list of item names and raw tables of each DataTable source's first
        /// 100 rows; DevExpress instead renders its client-side dashboard with visualized items and
        /// never shows source rows this way.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            XDocument dashboard = storage.LoadDashboard(InitialDashboardId);
            writer.Write("<h2>" + HttpUtility.HtmlEncode((string)dashboard.Root.Element("Title")?.Attribute("Text") ?? InitialDashboardId) + "</h2><ul>");
            foreach (XElement item in dashboard.Root.Element("Items")?.Elements() ?? Enumerable.Empty<XElement>())
                writer.Write("<li>" + HttpUtility.HtmlEncode(item.Name.LocalName + ": " + ((string)item.Attribute("Name") ?? (string)item.Attribute("ComponentName"))) + "</li>");
            writer.Write("</ul>");
            foreach (XElement source in dashboard.Root.Element("DataSources")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                DataView view = DataFor((string)source.Attribute("Name")) is DataTable table ? table.DefaultView : null;
                if (view == null) continue;
                writer.Write("<table class='dxdbData'><tr>" + string.Concat(view.Table.Columns.Cast<DataColumn>().Select(c => "<th>" + HttpUtility.HtmlEncode(c.ColumnName) + "</th>")) + "</tr>");
                foreach (DataRowView row in view.Cast<DataRowView>().Take(100)) writer.Write("<tr>" + string.Concat(row.Row.ItemArray.Select(v => "<td>" + HttpUtility.HtmlEncode(Convert.ToString(v)) + "</td>")) + "</tr>");
                writer.Write("</table>");
            }
            if (WorkingMode == WorkingMode.Designer)
                writer.Write("<textarea name='" + UniqueID + "$xml' rows='20' cols='120'>" + HttpUtility.HtmlEncode(dashboard.ToString()) + "</textarea>");
            // findExtension ignores its argument and returns an object holding only saveDashboard
            // here; in DevExpress the client control exposes many more members and looks
            // extensions up by name.
            if (!string.IsNullOrEmpty(ClientInstanceName))
                writer.Write("<script>window." + ClientInstanceName + "={GetDashboardControl:function(){return {findExtension:function(){return {saveDashboard:function(){var f=document.forms[0];return fetch(f.action,{method:'POST',body:new FormData(f),credentials:'same-origin'}).then(function(r){if(!r.ok)throw new Error(r.status);});}};}};}};</script>");
        }
    }
}
