using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

/// <summary>
/// A bank voucher (BankaFisleri) as saved from the editor or built by the live bank postings.
/// Version is the graph version the editor opened (a new voucher sends the version of an empty
/// object); NumberMode is manual, standard or dynamic.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record BankVoucherSave(int Id, int Type, string Version, string Scope, string Department, string Number, string NumberMode, int NumberTemplateId,
    DateTime Date, int Status, bool? Hidden, int SalespersonId, string Description, string PrivateDescription, string DocumentNumber, List<BankVoucherLine> Lines);

/// <summary>
/// One movement line of a bank voucher: ForeignAmount in the line's currency, Amount in local
/// currency at Rate. Counter fields belong to the other account of a transfer;
/// the DBS, POS, loan and card ids link the line to what it settles. Lines built in code leave the
/// trailing links at zero.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record BankVoucherLine(int Id, int BankId, int CustomerId, int CounterBankId, int CurrencyId, decimal Rate, decimal ForeignAmount, decimal Amount,
    decimal Debit, decimal Credit, decimal Commission, int CounterCurrencyId, decimal CounterRate, decimal CounterForeignAmount, int ProjectId, int SalespersonId,
    DateTime? Date, string Description, string CustomerIban, string CustomerAccount = "", int DbsRecordId = 0, int PosMovementId = 0, int LoanId = 0, int CardId = 0,
    int LoanPlanId = 0, bool AutoAllocate = true, bool CreateExpenseInvoice = false, int ExpenseWarehouseId = 0, int ExpenseCostCenterId = 0, int AccountingAccountId = 0);

/// <summary>
/// Deletes or marks a bank voucher; Version is the graph version the client last read.
/// </summary>
internal sealed record BankVoucherCommand(int Id, string Scope, string Version);
