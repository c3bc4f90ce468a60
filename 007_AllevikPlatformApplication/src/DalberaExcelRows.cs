/*
 * Typed rows hold one parsed Excel line with customer, material, money and an error text
 * defaulting to empty; groups bundle rows under one key.
 */
using System.Data;

namespace Allevik.Platform.Application;

/// <summary>One typed Dalbera Excel row. No external DataTable survives this boundary.</summary>
public sealed record DalberaExcelRow(
    int Index, string SourceNumber, string DocumentNumber, string InvoiceNumber, DateTime Date,
    bool DefaultedDate, DalberaExcelCustomer Customer, string MaterialCode, string MaterialName,
    string NewMaterialUnit, string Unit, DalberaExcelMoney Money, string Description,
    string Warehouse, string SalespersonCode, string SalespersonName, string Error = "");

public sealed record DalberaExcelGroup(string Key, DalberaExcelRow[] Rows) {
    /// <summary>
    /// Uses the first row, so Rows must be non-empty, as every group from DalberaExcelRules.Groups
    /// is.
    /// </summary>
    public string SourceNumber => Rows[0].SourceNumber;
    public DateTime Date => Rows[0].Date;
}
