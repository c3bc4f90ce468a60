<%@ Page Language="C#" ValidateRequest="false" Inherits="Allevik.ReportDesigner.FreeReportWorkspacePage" %>
