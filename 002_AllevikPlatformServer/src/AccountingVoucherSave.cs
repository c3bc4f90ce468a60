namespace Allevik.Platform.Server;

/// <summary>
/// An accounting voucher as the editor saves it: Id 0 adds, Scope and Version come from Open.
/// NumberMode is manual, standard or dynamic (then NumberTemplateId names the template).
/// </summary>
internal sealed record AccountingVoucherSave(int Id, string Scope, string Version, int Type, DateTime Date, string Number, string NumberMode,
    int NumberTemplateId, string Department, string? Description, bool? Hidden, List<AccountingVoucherLine> Lines);

/// <summary>One voucher line: an account and either a debit or a credit in local currency.</summary>
internal sealed record AccountingVoucherLine(int Id, int AccountId, decimal Debit, decimal Credit, string? Description, string? DocumentNumber,
    int ProjectId = 0, int CurrencyId = 1, decimal Rate = 1, decimal ForeignAmount = 0);

/// <summary>A delete or a checked mark of one voucher, with the version DeletePreview gave.</summary>
internal sealed record AccountingVoucherCommand(int Id, string Scope, string Version);

/// <summary>One entry of a voucher's change history, with the archived earlier state when kept.</summary>
internal sealed record AccountingRecordDetail(string Header, string Details, string? Html, string? HtmlUrl);
