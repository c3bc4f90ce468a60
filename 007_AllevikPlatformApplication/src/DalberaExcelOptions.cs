/*
 * Groups option flags, a warehouse name and two type numbers in one positional record, with a
 * default for every parameter.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// With no arguments, CreateCustomer and Today are false, the other flags true, Warehouse empty,
/// EInvoiceType 1 and EArchiveType 2.
/// </summary>
public sealed record DalberaExcelOptions(
    bool CreateCustomer = false,
    bool CreateMaterial = true,
    bool CreateSalesperson = true,
    bool TaxpayerNumber = true,
    bool Today = false,
    bool SelectedWarehouse = true,
    string Warehouse = "",
    int EInvoiceType = 1,
    int EArchiveType = 2);
