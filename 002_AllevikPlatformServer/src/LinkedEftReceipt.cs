using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

/// <summary>
/// An incoming EFT bank voucher posted together with the document it comes from, inside that
/// document's transaction. Amount is local, ForeignAmount in the currency at Rate.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record LinkedEftReceipt(int BankId, int CustomerId, string Department, string Number, DateTime Date, string Description, string DocumentNumber,
    decimal Amount, decimal Commission, int CurrencyId, decimal Rate, decimal ForeignAmount, int ProjectId, bool? Hidden);

/// <summary>
/// The bank voucher written for a linked receipt, its number and its bank movement.
/// </summary>
internal sealed record LinkedReceiptResult(int Id, string Number, int MovementId);

/// <summary>
/// The bank voucher a linked document would delete with it, and the version and scope its delete
/// must send back.
/// </summary>
internal sealed record LinkedReceiptDelete(int Id, int MovementId, string Scope, string Version);
