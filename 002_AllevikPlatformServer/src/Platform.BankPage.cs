/*
 * Pairs a bank context with voucher permission flags and checks code and department values against
 * the user's access lists.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Channels;

namespace Allevik.Platform.Server;
internal sealed record BankVoucherContext(BankContext Bank, bool Admin, bool ChangeApproved, bool CanHidden, bool HiddenDefault,
    bool TriState, bool ProjectRequired, bool SalespersonRequired, bool PurchaseSalespersonRequired, bool SpecialDate, bool AutomaticDescription, bool ClosingPrompt, bool AccountingPrompt, bool PosPermission = true, bool LimitNumber = false)
{
    /// <summary>
    /// Joins user id, company and company id with colons, so user 7, company A, id 3 gives "7:A:3".
    /// </summary>
    internal string Scope => $"{Bank.UserId}:{Bank.Company}:{Bank.CompanyId}";

    internal bool Code(object? value)
    {
        // A null or empty value passes regardless of the code list.
        return Bank.Access.Unrestricted || System.String.IsNullOrEmpty(System.Convert.ToString(value)) || Bank.Access.Codes.Contains(System.Convert.ToString(value));
    }

    internal bool Department(object? value)
    {
        // Unlike Code, a blank value gets no free pass and must itself be listed.
        return Bank.Access.Unrestricted || Bank.Access.Departments.Contains(System.Convert.ToString(value));
    }
}
