namespace Allevik.Platform.Server;

/// <summary>
/// The module a customer movement comes from (CariHareketleri.HareketModul); a Dekont movement
/// also carries 38 as its type.
/// </summary>
internal enum MovementModule
{
    Material = 1, CustomerMovement = 2, Invoice = 3, Cash = 4, Order = 5, Cheque = 6, Bank = 7, CreditCard = 8,
    Production = 9, MobileSales = 15, WebSales = 16, Personnel = 18, Dekont = 38
}

/// <summary>
/// The invoice document types (Faturalar.Turu) as the invoice labels number them.
/// </summary>
internal enum InvoiceType
{
    Purchase = 1, ProducerReceipt = 2, Return = 3, PurchasedService = 4, PurchasedFreelance = 5, PurchaseReturn = 6,
    Retail = 7, Wholesale = 8, SoldService = 9, IssuedFreelance = 10, PriceDifference = 11
}
