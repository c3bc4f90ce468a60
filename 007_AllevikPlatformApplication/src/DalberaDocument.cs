namespace Allevik.Platform.Application;

/// <summary>
/// One Dalbera slip to import: Mode 0–1 carry an order slip, 2 a current-account slip and 3 a
/// cash slip; ManualNumber is the record number the user typed, if any. The other members read
/// the carried slip: the slip's Oid is the reference kept on the ERP record.
/// </summary>
public sealed record DalberaDocument(int Mode, DalbeRaOrderSlip? Order, DalbeRaCurrAccSlip? Credit, DalbeRaSafeDepositSlip? Cash, string? ManualNumber)
{
    public string Number => Order?.SlipNo ?? Credit?.SlipNo ?? Cash?.SlipNo ?? "";
    public DateTime Date => Order?.ActualDate ?? Credit?.ActualDate ?? Cash?.ActualDate ?? default;
    public string Reference => Order?.Oid ?? Credit?.Oid ?? Cash?.Oid ?? "";
    public string Description => Order?.Description ?? Credit?.Description ?? Cash?.Description ?? "";
    /// <summary>The first item of a current-account slip.</summary>
    public DalbeRaCurrAccItem? First => Credit?.Items?.FirstOrDefault(i => i != null);
    public string Customer => Order != null ? DalberaRules.First(Order.CurrentAccountERPCode, Order.CurrentAccountCustomCode4, Order.CurrentAccountCode)
        : Cash != null ? DalberaRules.First(Cash.CurrentAccountERPCode, Cash.CurrentAccountCustomCode4, Cash.CurrentAccountCode)
        : DalberaRules.First(First?.CurrentAccountERPCode, First?.CurrentAccountCustomCode4, First?.CurrentAccountCode);
    public string CustomerName => Order?.CurrentAccountName ?? Cash?.CurrentAccountName ?? First?.CurrentAccountName ?? "";
    public string StaffCustom => Order?.StaffShortCustomCode1 ?? Credit?.StaffShortCustomCode1 ?? Cash?.StaffShortCustomCode1 ?? "";
    public string StaffErp => Order?.StaffERPCode ?? Credit?.StaffERPCode ?? Cash?.StaffERPCode ?? "";
    public string StaffUser => Credit?.StaffUserName ?? Cash?.StaffUserName ?? "";
}
