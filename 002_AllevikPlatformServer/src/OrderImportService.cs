namespace Allevik.Platform.Server;

/// <summary>
/// The order and document import service. These helpers are shared by the partner stores: the
/// working clock, row values read as text or numbers, and the customer access rule.
/// </summary>
internal sealed partial class OrderImportService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection)
{
    internal static DateTime Now => ErpWorkingDate.Now;

    internal static DateTime Today => Now.Date;

    internal static string Text(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";

    internal static decimal Num(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToDecimal(value) : 0m;

    internal static int Int(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToInt32(value) : 0;

    /// <summary>
    /// A row is allowed when its authority code and department are empty or granted; a customer
    /// row must also not be of a hidden customer type.
    /// </summary>
    internal static bool Allowed(IReadOnlyDictionary<string, object?> row, CustomerAccess access, bool customer = false)
    {
        if (access.Unrestricted) return true;
        string code = Text(row, "YetkiKodu"), department = Text(row, "BolumKodu");
        return (code == "" || access.Codes.Contains(code)) && (department == "" || access.Departments.Contains(department))
            && (!customer || row.GetValueOrDefault("Turu") is not { } type || type is DBNull || !access.HiddenTypes.Contains(Convert.ToInt16(type)));
    }
}
