/*
 * Declares sealed positional records that carry bank-live request data with init-only properties
 * and value-based equality; most pair an id or account id with Scope and Version strings.
 */
namespace Allevik.Platform.Server;

internal sealed record BankLiveImport(int AccountId, string Scope, string Version);
internal sealed record BankLiveMatchCommand(int Id, int TargetId, string Scope, string Version);
/// <summary>
/// PlanVersion and ConfirmDuplicate are optional, so a caller that omits them gets an empty plan
/// version and false.
/// </summary>
internal sealed record BankLiveSplitRequest(int Id, string Scope, string Version, Allevik.Platform.Application.BankLiveSplitPart[] Parts, string PlanVersion = "", bool ConfirmDuplicate = false);
internal sealed record BankLiveStateCommand(int Id, string Scope, string Version, string Action);
/// <summary>
/// Record equality compares the Ids array by reference, so two requests holding equal ids are still
/// unequal.
/// </summary>
internal sealed record BankLiveReceiptRequest(int[] Ids, string Scope);
internal sealed record BankLiveDirectoryCommand(string Scope, string Version);
internal sealed record BankLiveExcelCommand(int AccountId, string Scope, string Version, string Currency, System.Collections.Generic.List<string[]> Rows);
