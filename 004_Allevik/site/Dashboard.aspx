<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Register Assembly="DevExpress" Namespace="DevExpress.DashboardWeb" TagPrefix="dx" %>
<script runat="server">
    // A "dashboard-{id}" session's one dashboard (ScopedDashboardStorage), its company connection
    // (ScopedDashboardConnections) and data caches kept apart per session, user and company.
    protected void Page_Init(object sender, EventArgs e)
    {
        Dashboard.WorkingMode = Allevik.ReportDesigner.ScopedDashboardStorage.Editable ? DevExpress.DashboardWeb.WorkingMode.Designer : DevExpress.DashboardWeb.WorkingMode.ViewerOnly;
        Dashboard.SetDashboardStorage(new Allevik.ReportDesigner.ScopedDashboardStorage());
        Dashboard.SetConnectionStringsProvider(new Allevik.ReportDesigner.ScopedDashboardConnections());
        Allevik.ReportDesigner.DashboardRuntimeCache.Configure(Dashboard);
        Dashboard.InitialDashboardId = Allevik.ReportDesigner.ScopedDashboardStorage.Id;
        Save.Visible = Dashboard.WorkingMode == DevExpress.DashboardWeb.WorkingMode.Designer;
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Dashboard</title><script src="/allevik-form-actions.js"></script></head>
<body>
    <form id="form" runat="server">
        <dx:ASPxDashboard ID="Dashboard" runat="server" ClientInstanceName="Dashboard" Width="100%" Height="700px"
            UseDashboardConfigurator="false" AllowCreateNewDashboard="false" AllowOpenDashboard="false" />
        <asp:Button ID="Save" runat="server" Text="Kaydet" />
    </form>
</body>
</html>
