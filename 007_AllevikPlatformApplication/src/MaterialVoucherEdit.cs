namespace Allevik.Platform.Application;

/// <summary>
/// A material voucher (malzeme fişi) as its editor sends it: Type is the voucher type
/// (MaterialVoucherRules.Mode), a transfer names its TargetWarehouseId; NumberMode is "manual",
/// "standard" or "dynamic"; the linked customer, personnel, machine, bonded tracking, carrier and
/// driver are 0 when not set.
/// </summary>
public sealed record MaterialVoucherEdit(int Id, int Type, DateTime Date, int Status, int WarehouseId, int TargetWarehouseId, string Department,
    string Number, string NumberMode, string DocumentNumber, string SpecialCode, string Description, string PrivateDescription,
    int CustomerId, int PersonnelId, int MachineId, int BondedTrackingId, int CarrierId, int DriverId, MaterialVoucherEditLine[] Lines);

/// <summary>
/// A voucher line: UnitSequence 1–4 picks the card's unit; PriceBasis "local" or "currency";
/// Dimensions holds MaterialVoucherEditing.DimensionFields; a PackageDetailId above 0 takes a
/// packed line at PackageVersion.
/// </summary>
public sealed record MaterialVoucherEditLine(int Id, int MaterialId, int UnitSequence, decimal Quantity, decimal UnitPrice, int CurrencyId,
    decimal ExchangeRate, string PriceBasis, string Description, int ProjectId, int LocationId, int TargetLocationId, int ImportId, int LotId,
    string Certificate, DateTime? CertificateDate, string Batch, string SupplierLot, DateTime? ExpiryDate, int[]? SerialIds = null,
    IReadOnlyDictionary<string, decimal?>? Dimensions = null, int PackageDetailId = 0, string? PackageVersion = null);
