namespace Allevik.Platform.Server;

/// <summary>
/// A cash voucher (dbo.KasaFisleri) as the client sends it for a save. Amount is in the voucher's
/// currency; Rate turns it into local currency.
/// </summary>
internal sealed record CashDocumentSave(int Id, int Type, int CashId, DateTime Date, string Number, string Department,
    int CustomerId, int BankId, int CurrencyId, decimal Rate, decimal Amount, int SalespersonId, string Description,
    string ExtraDescription, string DocumentNumber, string SpecialCode, int Status, bool? Hidden, bool QuickEntry);
