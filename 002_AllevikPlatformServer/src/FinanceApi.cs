/*
 * Immutable records for finance approval requests: a filter with defaults, a caller's bank context
 * with permission flags, a command naming a scope, version, action and target ids, and a farm data
 * snapshot held as loosely typed dictionaries with a version string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server
{
    /// <summary>
    /// A bare constructor call yields no date bounds, Unapproved and Recorded true, Currency 1 and
    /// Types "0".
    /// </summary>
    internal sealed record FinanceApprovalQuery(
        int AccountId = 0,
        DateTime? From = null,
        DateTime? To = null,
        bool Unapproved = true,
        bool Recorded = true,
        int Currency = 1,
        string Types = "0");

    internal sealed record FinanceApprovalContext(BankContext Bank, bool Admin, bool CanApprove, bool CanHidden)
    {
        /// <summary>
        /// Recomputed on each read from the user id, company id and company, so contexts differing
        /// in any of these give different scope strings.
        /// </summary>
        internal string Scope => $"{Bank.UserId}:{Bank.CompanyId}:{Bank.Company}:finance-approvals";
    }

    /// <summary>
    /// With this setting, System.Text.Json also accepts JSON strings for this record's numeric
    /// members, Ids and Closing.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    internal sealed record FinanceApprovalCommand(
        string Scope,
        string Version,
        string Action,
        FinanceApprovalQuery Filter,
        int[] Ids,
        bool Confirmed = false,
        bool RepeatConfirmed = false,
        decimal Closing = 0m);

    /// <summary>
    /// Rows are string-to-object dictionaries, so their field names and types are not checked at
    /// compile time.
    /// </summary>
    internal sealed record FarmSnapshot(
        Dictionary<string, object> Header,
        List<Dictionary<string, object>> Lines,
        List<Dictionary<string, object>> Allocations,
        List<Dictionary<string, object>> Stock,
        List<Dictionary<string, object>> Vouchers,
        string Version);
}
