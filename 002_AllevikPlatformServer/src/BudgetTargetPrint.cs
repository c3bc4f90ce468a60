using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The sales target report as printed: one table of the target rows, laid out by product or by
/// salesperson (customer for customer targets); totals print on the product layout.
/// </summary>
internal static class BudgetTargetPrint
{
    internal static readonly ReportDataColumn[] Columns =
    [
        new("id", "int"), new("targetId", "int"), new("group", "string"), new("code", "string"), new("name", "string"), new("type", "string"),
        new("target", "decimal"), new("sales", "decimal"), new("remaining", "decimal"), new("realized", "decimal"),
        new("commissionRate", "decimal"), new("commission", "decimal"), new("from", "dateTime"), new("to", "dateTime")
    ];

    internal static ReportDataSnapshot Snapshot(string groupBy, IReadOnlyList<Dictionary<string, object?>> rows, bool customer)
    {
        var byPerson = groupBy == "salesperson";
        var reportClass = customer
            ? byPerson ? "XtraReportBudgetCustomerTargetCustomer" : "XtraReportBudgetCustomerTargetProduct"
            : byPerson ? "XtraReportBudgetTargetSalesperson" : "XtraReportBudgetTargetProduct";
        return new("BudgetTargets", "Targets", reportClass, [new ReportDataTable("Targets", Columns, rows)]);
    }
}
