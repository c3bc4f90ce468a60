namespace Allevik.Platform.Server;

/// <summary>
/// What a save answers: the new voucher id with the values it was stored under.
/// </summary>
internal sealed record CashSaveReceipt(int Id, string Company, int Type, int CashId, DateTime Date, decimal Amount, decimal LocalAmount)
{
    internal static CashSaveReceipt Create(int id, CashDocumentSave voucher, CashWriteContext context) =>
        new(id, context.Company, voucher.Type, voucher.CashId, voucher.Date, voucher.Amount, voucher.Amount * voucher.Rate);
}
