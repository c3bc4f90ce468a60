using System;

namespace Allevik.Platform.Contracts;

/// <summary>
/// One accounting voucher line of an e-ledger period; Status 0 lines are the valid ones.
/// </summary>
public sealed record LedgerLine(int Id, int VoucherId, string VoucherNumber, int? JournalNumber, int Status, DateTime Date, int DocumentType, string? DocumentTypeText, string DocumentNumber,
    string? AccountCode, string? AccountName, string? MainAccount, string? MainAccountName, decimal Debit, decimal Credit, decimal? Total,
    string? LineComment, string? EntryComment, string? EnteredBy, string? PaymentMethod);
/// <summary>
/// The e-ledger CSV (UTF-8 with BOM) with the journal and line number ranges it covers.
/// </summary>
public sealed record LedgerCsv(byte[] Data, int FirstJournal, int LastJournal, int FirstLine, int LastLine);
public sealed record TaxpayerLabelResult(bool Valid, string? Pk, string? Gb, string Message);
