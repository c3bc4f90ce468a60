namespace Allevik.Platform.Application;

/// <summary>
/// The report modules a print filter names (ReportPrintFilter.Module), numbered as the report
/// catalogue's modes are.
/// </summary>
public enum Module
{
    Sales = 1,
    Reports = 3,
    CashBankSafe = 4,
    ChequeNote = 6,
    Bank = 7,
    ProductionStock = 9,
    Assets = 10,
    PreAccounting = 11,
    Personeller = 18,
    WeighbridgeQualityForms = 19,
    SlaughterMeatIndustry = 30,
    SalesCashAccounting = 33,
    Budget = 34,
    Restaurant = 45
}

/// <summary>Report types of Module.Sales: the retail shelf label prints the material labels.</summary>
public enum Sales
{
    RetailLabelReport = 1
}

/// <summary>Report types of Module.Reports.</summary>
public enum Report
{
    SystemReports = 104,
    InvoiceReports = 203
}

/// <summary>Report types of the cash (Module.CashBankSafe) and bank (Module.Bank) modules.</summary>
public enum CashBank
{
    CashBook = 1,
    BankAccounts = 2,
    CashBookBalance = 5
}

/// <summary>Report types of Module.ChequeNote: the printed cheque and note forms.</summary>
public enum ChequeNote
{
    ChequeEntry = 5,
    CheckNoteReport = 11
}

/// <summary>Report types of Module.ProductionStock.</summary>
public enum Production
{
    UnitCostReport = 5,
    WorkOrderProgress = 11,
    WorkOrderForecast = 12,
    WorkOrder = 13
}

/// <summary>Report types of Module.Assets: custody and custody return forms.</summary>
public enum Asset
{
    Custody = 1,
    CustodyFilter = 2
}

/// <summary>Report types of Module.Budget.</summary>
public enum BudgetReport
{
    BudgetMovements = 1,
    BudgetMovementsLog = 2
}

/// <summary>Report types of Module.PreAccounting.</summary>
public enum PreAccountingReport
{
    BalanceSheet = 12
}

/// <summary>Report types of Module.SalesCashAccounting.</summary>
public enum SalesCash
{
    MobileCollectionBordero = 429
}

/// <summary>Report types of Module.Restaurant: the kitchen and bar printer slip.</summary>
public enum Restaurant
{
    Printers = 2
}

/// <summary>Report types of Module.WeighbridgeQualityForms.</summary>
public enum WeighbridgeReportForms
{
    WeighbridgeRecords = 7
}
