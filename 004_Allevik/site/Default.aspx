<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Register Assembly="DevExpress" Namespace="DevExpress.XtraReports.Web" TagPrefix="dx" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e) { Designer.OpenReport((string)Context.Items["AllevikDesignerSession"]); }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Rapor Tasarımı</title><script src="/allevik-form-actions.js"></script></head>
<body>
    <form id="form" runat="server">
        <dx:ASPxReportDesigner ID="Designer" runat="server" ClientInstanceName="ReportDesigner" />
    </form>
</body>
</html>
