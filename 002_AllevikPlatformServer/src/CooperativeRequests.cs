/*
 * Request records for cooperative taxpayer lookups and for saving or undoing a posting under a
 * scope and version.
 */
namespace Allevik.Platform.Server;

internal sealed record CooperativeTaxpayerQuery(int Id, string VergiNo, string TckNo);
internal sealed record CooperativePostingSave(int Id, string Scope, string Version, AccountingVoucherSave Voucher);
internal sealed record CooperativePostingUndo(int Id, string Scope, string Version);
