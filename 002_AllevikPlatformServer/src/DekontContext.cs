namespace Allevik.Platform.Server;

/// <summary>
/// The signed-in user's company and access for reading and printing dekont vouchers.
/// </summary>
internal sealed record DekontContext(BankContext Bank, bool CanHidden)
{
    internal string Company => Bank.Company;

    /// <summary>
    /// Unrestricted access passes every department; otherwise the department must be in the user's list.
    /// </summary>
    internal bool Department(object? value) => Bank.Access.Unrestricted || Bank.Access.Departments.Contains(System.Convert.ToString(value));
}
