namespace Allevik.Platform.Server;

/// <summary>
/// The company, user and rights a cash voucher is read or written under. Codes and departments
/// limit the cash cards and vouchers the user reaches unless access is unrestricted.
/// </summary>
internal sealed record CashWriteContext(string Company, int CompanyId, int UserId, string UserName, bool Unrestricted,
    bool Admin, bool ChangeApproved, IReadOnlyList<string> Codes, IReadOnlyList<string> Departments, bool CanHidden,
    bool HiddenDefault, bool TriState, IReadOnlyList<short> HiddenTypes, bool ProjectRequired, bool SalespersonRequired,
    bool SpecialDate, bool AutomaticDescription, bool ClosingPrompt, string? NumberTemplate, bool LimitNumber, int Branch,
    bool CheckLimits)
{
    /// <summary>An empty or null authority code always passes.</summary>
    internal bool CanCode(object? value) =>
        Unrestricted || string.IsNullOrEmpty(Convert.ToString(value)) || Codes.Contains(Convert.ToString(value));

    /// <summary>Unlike codes, an empty department gets no automatic pass.</summary>
    internal bool CanDepartment(object? value) => Unrestricted || Departments.Contains(Convert.ToString(value));
}
