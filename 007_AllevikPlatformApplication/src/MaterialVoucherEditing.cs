/*
 * Validates material voucher edit input and works out the displayed stock after a movement.
 * Validate checks the header, then the transfer target, number fields and linked ids, then
 * duplicate line ids, then each line, and throws ArgumentException at the first failure. With
 * saving false, only the header checks that don't depend on saving, the duplicate-id check and the
 * per-line checks still run.
 */
namespace Allevik.Platform.Application;
public static class MaterialVoucherEditing
{
    public static readonly string[] DimensionFields = ["OlcuL", "OlcuW", "OlcuTh", "OlcuOuthDim", "OlcuIInnDim", "OlcuRoll", "OlcuPiech", "OlcuCuttToler", "OlcuScrapRate"];
    /// <summary>
    /// Types 1–5 and 11–13 add the base quantity and all other types subtract it. For example,
    /// previous 10 and base 3 give 13 for type 2 and 7 for type 6.
    /// </summary>
    public static decimal StockDisplayAfter(decimal previous, decimal baseQuantity, int type)
        => previous + (type is 1 or 2 or 3 or 4 or 5 or 11 or 12 or 13 ? baseQuantity : -baseQuantity);
    public static void Validate(MaterialVoucherEdit input, bool saving = true)
    {
        // A null Lines collection or any null line is rejected first, so the later loops can read
        // line members without null checks.
        if (input?.Lines is null || input.Lines.Any(l => l is null) || input.Id < 0 || input.Date.Year < 1753 || (saving && (input.Status is < 0 or > 1 || input.WarehouseId <= 0 || string.IsNullOrWhiteSpace(input.Department) || input.Department.Length > 100)))
            throw new ArgumentException("Fiş tarihi, durumu, bölüm veya ambar seçimi geçersiz.");
        var mode = MaterialVoucherRules.Mode(input.Type);
        // The type's mode decides whether a target warehouse is required, and only on save.
        if (saving && mode.Transfer && input.TargetWarehouseId <= 0) throw new ArgumentException("Giriş ambarını seçin.");
        if (saving && (string.IsNullOrWhiteSpace(input.Number) || input.Number.Length > 16 || input.NumberMode is not ("manual" or "standard" or "dynamic") || input.DocumentNumber is null || input.DocumentNumber.Length > 16 || input.SpecialCode is null || input.SpecialCode.Length > 100 || input.Description is null || input.PrivateDescription is null))
            throw new ArgumentException("Fiş numarası, belge numarası veya açıklaması geçersiz.");
        if (saving && (input.CustomerId < 0 || input.PersonnelId < 0 || input.MachineId < 0 || input.BondedTrackingId < 0 || input.CarrierId < 0 || input.DriverId < 0)) throw new ArgumentException("Bağlı kayıt seçimi geçersiz.");
        // Only lines with a positive Id are compared, so several lines with Id 0 may be sent
        // together.
        if (input.Lines.Where(l => l.Id > 0).GroupBy(l => l.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Aynı fiş kalemi iki kez gönderilemez.");
        foreach (var m in input.Lines)
        {
            // An ExchangeRate of zero passes, and the optional dates are checked only when they
            // are set.
            if (m.Id < 0 || m.MaterialId <= 0 || m.UnitSequence is < 1 or > 4 || m.CurrencyId <= 0 || m.ExchangeRate < 0 || m.PriceBasis is not ("local" or "currency") || m.Description is null || m.ProjectId < 0 || m.LocationId < 0 || m.TargetLocationId < 0 || m.ImportId < 0 || m.LotId < 0 || m.Certificate is null || m.Batch is null || m.SupplierLot is null || (m.ExpiryDate is { } expiryDate && expiryDate.Year < 1753) || (m.CertificateDate is { } certificateDate && certificateDate.Year < 1753)) throw new ArgumentException("Malzeme fişi kalemi veya bağlı kayıt seçimi geçersiz.");
            // A null SerialIds passes. [4,4,7] fails because it has two distinct values against a
            // length of three.
            if (m.SerialIds is { } serials && (serials.Any(id => id <= 0) || serials.Distinct().Count() != serials.Length)) throw new ArgumentException("Seri seçimi geçersiz veya yinelenmiş.");
            // A null Dimensions passes, but every key it has must appear in DimensionFields.
            if (m.Dimensions?.Keys.Any(k => !DimensionFields.Contains(k)) == true) throw new ArgumentException("Ölçü alanı geçersiz.");
            // PackageVersion is required only when PackageDetailId is positive.
            if (m.PackageDetailId < 0 || (m.PackageDetailId > 0 && string.IsNullOrEmpty(m.PackageVersion))) throw new ArgumentException("Paket kalemi sürümü geçersiz.");
        }
    }
}

public sealed record MaterialVoucherLineAmount(decimal Quantity, decimal UnitFactor, decimal UnitPrice, decimal ExchangeRate, decimal CurrencyPrice = 0m, bool FromCurrency = false);
public sealed record MaterialVoucherAmount(decimal BaseQuantity, decimal UnitPrice, decimal Gross, decimal CurrencyPrice, decimal CurrencyTotal, decimal ExchangeRate = 1m);
public sealed record MaterialVoucherWeight(decimal Quantity, decimal UnitFactor, decimal GrossWeight, decimal NetWeight, decimal Volume);
