/*
 * Immutable record holding a line's quantity, price, VAT and discount rate.
 */
namespace Allevik.Platform.Application
{
    public sealed record DalberaExcelLineMoney(decimal Quantity, decimal Price, decimal Vat, decimal DiscountRate);
}
