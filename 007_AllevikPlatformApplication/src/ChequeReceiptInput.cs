using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

/// <summary>
/// A cheque/note receipt (bordro): its type and operation, number, department, customer or bank
/// account, date and the cards it moves. Numbers may arrive as JSON strings.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record ChequeReceiptInput(int Id, int Type, int Operation, string Number, string NumberMode, string Department, int CustomerId, int BankId,
    DateTime Date, int Status, bool? Hidden, ChequeReceiptLine[] Lines);

/// <summary>
/// One cheque or note card on a receipt, with the rate it moves at.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record ChequeReceiptLine(int CardId, decimal Rate);
