namespace Allevik.Platform.Server;

/// <summary>
/// What customer records a user may see in one company: every record when Unrestricted,
/// otherwise records whose authority code is empty or in Codes, whose department is empty or in
/// Departments, and whose customer type is not in HiddenTypes.
/// </summary>
internal sealed record CustomerAccess(bool Unrestricted, IReadOnlyList<string> Codes,
    IReadOnlyList<string> Departments, IReadOnlyList<short> HiddenTypes);

/// <summary>
/// The company and user a bank, cash or customer operation runs for.
/// </summary>
internal sealed record BankContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access);

/// <summary>
/// A company of the system database that a user may choose.
/// </summary>
internal sealed record CompanyChoice(int Id, string Code, string Name, int? Year, bool IsDefault = false);
