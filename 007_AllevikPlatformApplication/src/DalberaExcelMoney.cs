/*
 * Immutable record of amounts plus a price-column name; PriceFromGross and DiscountRate default to
 * false and zero.
 */
namespace Allevik.Platform.Application
{
    public sealed record DalberaExcelMoney(decimal Quantity, decimal Price, decimal Total, decimal Tax, decimal Gross, decimal Discount, decimal Net, decimal ExcelVat, decimal ExcelDiscount, string PriceColumn, bool PriceFromGross = false, decimal DiscountRate = 0);
}
