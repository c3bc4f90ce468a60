/*
 * Scopes the dashboard data-source cache to the current request's designer session, user and
 * company. Configure turns caching on and hooks key creation, so AddScope writes those three
 * values into each cache key's custom data and the request is refused with 403 when any of them is
 * absent or invalid.
 */
using System;
using System.Globalization;
using System.Web;
using System.Web.UI;
using DevExpress.DashboardWeb;

namespace Allevik.ReportDesigner
{
    public static class DashboardRuntimeCache
    {
        public static void Configure(ASPxDashboard dashboard)
        {
            dashboard.DataSourceCacheEnabled = true;
            dashboard.DataSourceCacheKeyCreated += (sender, args) =>
                AddScope(args.Key.CustomData);
        }
        public static void AddScope(System.Collections.Generic.IDictionary<string, string> customData)
        {
            GatewayModule.DirectoryForCurrentRequest();
            var c = HttpContext.Current;
            Guid session; int user;
            string company = Convert.ToString(c.Items["AllevikDesignerCompany"], CultureInfo.InvariantCulture);
            // Session must parse as a non-empty Guid, user as a positive int, and company must not
            // be blank; for example, user "0" or "abc" fails.
            if (!Guid.TryParse(Convert.ToString(c.Items["AllevikDesignerSession"]), out session) || session == Guid.Empty ||
                !int.TryParse(Convert.ToString(c.Items["AllevikDesignerUser"]), out user) || user <= 0 ||
                string.IsNullOrWhiteSpace(company))
                throw new HttpException(403, "Dashboard cache scope required.");
            customData["AllevikSession"] = session.ToString("N");
            customData["AllevikUser"] = user.ToString(CultureInfo.InvariantCulture);
            customData["AllevikCompany"] = company;
        }
    }
}
