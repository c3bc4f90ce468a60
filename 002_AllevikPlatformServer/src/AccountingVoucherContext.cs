namespace Allevik.Platform.Server;

/// <summary>
/// The signed-in user's company, access and rights for an accounting operation.
/// </summary>
internal sealed record AccountingVoucherContext(BankContext Bank, bool Admin, bool CanHidden)
{
    internal string Company => Bank.Company;
    internal int UserId => Bank.UserId;
    internal string UserName => Bank.UserName;
    internal CustomerAccess Access => Bank.Access;

    /// <summary>
    /// Joins user, company and company id with colons, e.g. 7, A, 3 gives "7:A:3".
    /// </summary>
    internal string Scope => $"{Bank.UserId}:{Bank.Company}:{Bank.CompanyId}";

    /// <summary>
    /// Unrestricted access passes every department; otherwise the department must be in the user's list.
    /// </summary>
    internal bool Department(object? value) => Bank.Access.Unrestricted || Bank.Access.Departments.Contains(System.Convert.ToString(value));

    /// <summary>
    /// A line is visible when its department passes and it is not hidden, or the hidden right is held.
    /// </summary>
    internal bool Visible(IReadOnlyDictionary<string, object?> row) => (CanHidden || row.GetValueOrDefault("GizliBelge") is not true) && Department(row.GetValueOrDefault("BolumKodu"));
}
