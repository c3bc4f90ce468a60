using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>The classic material stock menu reports (1-3-1, 1-3-2, 1-3-3).</summary>
internal static class MaterialStockMenuService
{
    /// <summary>
    /// The version of a report as read: its menu, filter and rows, with the company, user, access
    /// scope and amount/document view it was read under, so a print can tell that any of them changed.
    /// </summary>
    internal static string ReportVersion(string code, MaterialStockMenuFilter? filter, IReadOnlyList<Dictionary<string, object?>> rows, string? company, int userId,
        CustomerAccess access, bool hideAmounts, bool actual) =>
        AccountingVoucherStore.Version(new
        {
            code, Filter = filter?.Departments, rows, company, userId, access.Unrestricted, Codes = access.Codes.Order(), Departments = access.Departments.Order(),
            Types = access.HiddenTypes.Order(), hideAmounts, actual
        });
}
