/*
 * Holds a bank context and two flags, and builds a colon-joined scope string.
 */
namespace Allevik.Platform.Server;

internal sealed record CustomerMovementCommandContext
(
    BankContext Bank,
    bool Admin,
    bool Edit
)
{
    /// <summary>
    /// For example, user 7, company id 3 and company X give "7:3:X".
    /// </summary>
    internal string Scope => $"{Bank.UserId}:{Bank.CompanyId}:{Bank.Company}";
}
