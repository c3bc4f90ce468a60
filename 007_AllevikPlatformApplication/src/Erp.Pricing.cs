/*
 * Static pricing helpers that read price slots and price-list settings from dictionary rows, then
 * convert amounts with an exchange rate and rounding. Slot-selection methods treat a missing or
 * DBNull setting as list 1, and treat 0 as "first positive of slots 1 to 5". Conversion methods
 * reject non-positive rates and turn decimal overflow into ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Allevik.Platform.Application;

public static class ErpPricingRules
{
    public static decimal MaterialLabelConvert(decimal amount, decimal rate)
    {
        if (rate <= 0) throw new ArgumentException("Etiket fiyatının döviz kuru sıfırdan büyük olmalıdır.");
        try { return amount * rate; } catch (OverflowException) { throw new ArgumentException("Etiket fiyatı dönüşümü desteklenen decimal sınırını aşıyor."); }
    }
    public static decimal MaterialLabelFixed(IReadOnlyDictionary<string, object> material, IReadOnlyDictionary<string, object> company)
    {
        // Convert.ToInt32 rounds a fractional setting rather than truncating it.
        var firm = company.GetValueOrDefault("SatisFiyatListesiTipi") is null or DBNull ? 1 : Convert.ToInt32(company["SatisFiyatListesiTipi"]);
        if (firm == 0)
        {
            // A null or DBNull slot ends the scan with 0, so later slots are not checked.
            for (var i = 1; i <= 5; i++)
            {
                var price = material.GetValueOrDefault("FiyatS" + i);
                if (price is null or DBNull) return 0;
                var value = Convert.ToDecimal(price, CultureInfo.InvariantCulture);
                if (value > 0) return value;
            }
            return 0;
        }

        // Values outside 0 to 5 fall through to null and yield 0.
        var value2 = firm is >= 1 and <= 5 ? material.GetValueOrDefault("FiyatS" + firm) : null;
        return value2 is null or DBNull ? 0 : Convert.ToDecimal(value2, CultureInfo.InvariantCulture);
    }
    public static (DateTime StartDate, DateTime EndDate) RateWindow(DateTime date, int lookback = 1)
    {
        if (date.Year is < 1900 or >= 9999 || lookback is < 0 or > 10) throw new ArgumentException("Kur tarihi geçersiz.");
        var start = date.Date;
        // Weekends reach back to Friday and ignore lookback. A Wednesday with lookback 1 gives
        // Tuesday 00:00 up to Thursday 00:00 (exclusive end).
        var before = start.DayOfWeek switch { DayOfWeek.Sunday => start.AddDays(-2), DayOfWeek.Saturday => start.AddDays(-1), _ => start.AddDays(-lookback) };
        return (before, start.AddDays(1));
    }
    public static decimal ConvertToLocal(decimal amount, decimal rate, decimal factor, int scale)
    {
        if (amount < 0 || rate <= 0 || factor <= 0 || scale is < 0 or > 28) throw new ArgumentException("Fiyat, kur, birim çarpanı veya fiyat hassasiyeti geçersiz.");
        // Midpoints round away from zero: 1.25 × 1 × 1 at scale 1 gives 1.3.
        try { return Math.Round(amount * rate * factor, scale, MidpointRounding.AwayFromZero); } catch (OverflowException) { throw new ArgumentException("Dönüştürülen fiyat desteklenen tutar sınırını aşıyor."); }
    }
    public static decimal Fixed(IReadOnlyDictionary<string, object> material, IReadOnlyDictionary<string, object>? customer, IReadOnlyDictionary<string, object> company, string kind)
    {
        // Any kind other than "sales" is priced from the purchase slots.
        var prefix = kind == "sales" ? "FiyatS" : "FiyatA";
        var companyKey = kind == "sales" ? "SatisFiyatListesiTipi" : "AlisFiyatListesiTipi";
        // A customer's own slot setting overrides the company setting. The (int) cast truncates,
        // so 2.9 selects slot 2.
        var index = customer is null ? ((company.GetValueOrDefault(companyKey) is null or DBNull) ? 1 : (int)Dec(company, companyKey)) : ((customer.GetValueOrDefault("SabitFiyatSira") is null or DBNull) ? 1 : (int)Dec(customer, "SabitFiyatSira"));
        if (customer is null && index == 0)
        {
            // Unlike MaterialLabelFixed, empty slots read as 0 here and the scan continues.
            for (var i = 1; i <= 5; i++) if (Dec(material, prefix + i) > 0) return Dec(material, prefix + i);
            return 0m;
        }
        return index is < 1 or > 5 ? 0m : Dec(material, prefix + index);
    }
    internal static decimal Dec(IReadOnlyDictionary<string, object> row, string key) => row.GetValueOrDefault(key) is null or DBNull ? 0m : Convert.ToDecimal(row[key], CultureInfo.InvariantCulture);
}
