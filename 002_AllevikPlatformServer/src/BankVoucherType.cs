namespace Allevik.Platform.Server;

/// <summary>
/// Bank voucher types (BankaFisleri.Turu) that the voucher store treats specially.
/// </summary>
internal enum BankVoucherType
{
    MerchantPayment = 7,
    BillPayment = 10,
    CreditCardPayment = 13,
    CreditCardDbsPayment = 51,
    CreditCardDbsLinkedPayment = 52,
}
