/*
 * Immutable transaction record whose fields, numeric ones included, are all kept as strings.
 */
namespace Allevik.Platform.Application;

public sealed record EtiEsgoTransaction( String Type, String Code, String DetailLevel, String Quantity, String Price, String Total, String Discount, String Vat, String VatAmount, String VatBase, String Unit, String SourceIndex );
