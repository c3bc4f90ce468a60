/*
 * Immutable record of one customer's identity, tax, address and contact fields, with two flags.
 */
namespace Allevik.Platform.Application
{
    public sealed record DalberaExcelCustomer(string Code, string Name, string RawTaxNumber, string TaxNumber, string IdentityNumber, string TaxOffice, string City, string District, string Address, string Contact, bool Individual, bool HasTaxNumber);
}
