using System;
using System.Linq;
using System.Collections.Generic;

namespace Allevik.Platform.Application;

/// <summary>Sipariş toplamları: baz dövizde ve döviz cinsinden net, vergi ve toplam.</summary>
public sealed record ExportOrderTotals(
    decimal Net, decimal Tax, decimal Total, decimal ForeignNet, decimal ForeignTax,
    decimal ForeignTotal
);

/// <summary>Seçilen araç için taşınan hacim/ağırlık ve dolum yüzdesi.</summary>
public sealed record ExportLoad(
    decimal Volume, decimal Gross, decimal Net, decimal VehicleVolume, decimal VehicleWeight,
    decimal Percent
);

/// <summary>İhracat fişinin tamamlayıcı kuralları: evrak türleri, sipariş döviz toplamları,
/// navlun/sigorta dağılımı, kur revizyonu, yönetim onayı geçidi ve palet-kasa-çuval-koli
/// yükleme ölçüsü.</summary>
public static class ExportVouchers
{
    public const string Program = "22-2-1";

    /// <summary>Evrak türlerinin sırası.</summary>
    public static readonly string[] DocumentTypes =
    {
        "Gümrük Beyannamesi", "Konşimento", "Kantar Fİşi", "Onaylı Proforma Fatura",
        "Onaylı Çeki Listesi", "Onaylı Invoice", "Imzalı Irsaliye", "E-fatura",
        "Menşei Sahadatnamesi", "Tarım Bakanlığı Raporu", "Euro1", "Diğer1", "Diğer2", "Diğer3",
        "Diğer4", "Diğer5",
    };

    public static readonly ExportVoucherField[] Fields = ForeignTradeVoucherFields.Fields;

    /// <summary>Dosya uzantısından evrak dosya türü eşlemesi.</summary>
    public static string DocumentMime(string extension)
    {
        // Matching ignores case, and an extension is expected with its leading dot. Anything
        // unlisted maps to "diger".
        var type = extension.ToLowerInvariant() switch
        {
            ".pdf" => "pdf",
            ".xls" => "xls",
            ".xlsx" => "xlsx",
            ".jpg" => "jpg",
            ".png" => "png",
            ".doc" => "doc",
            ".docx" => "docx",
            ".zip" => "zip",
            ".rar" => "rar",
            _ => "diger",
        };
        return "application/" + type;
    }

    public static Dictionary<string, object?> Parse(ExportVoucherWrite input, DateTime today) =>
        ForeignTradeVoucherFields.Parse(input, today, "İhracat fişi");

    /// <summary>Baz dövizde net/vergi/toplam; kura bölünerek döviz net/vergi ve döviz toplamı.</summary>
    public static ExportOrderTotals Totals(IEnumerable<ExportOrderAmount> rows)
    {
        decimal baseNet = 0, baseTax = 0, baseTotal = 0, foreignNet = 0, foreignTax = 0, foreignTotal = 0;
        foreach (var row in rows)
        {
            // A missing or zero rate counts as 1, so the row's amounts pass through as foreign
            // amounts and the division never hits zero. Example: Net 1000 at rate 25 adds 40 to
            // foreignNet.
            var rate = row.Rate is null or 0 ? 1 : row.Rate.Value;
            baseNet += row.Net;
            baseTax += row.Tax;
            baseTotal += row.Total;
            foreignNet += row.Net / rate;
            foreignTax += row.Tax / rate;
            // The foreign total is the row's own ForeignTotal, not Total divided by rate, so it
            // need not equal foreignNet plus foreignTax.
            foreignTotal += row.ForeignTotal;
        }

        return new ExportOrderTotals(baseNet, baseTax, baseTotal, foreignNet, foreignTax, foreignTotal);
    }

    /// <summary>Navlun/sigorta dağılımı; kural dış ticaret ortak motorunda.</summary>
    public static ExportCostShare[] Allocate(decimal cost, ExportCostLine[] lines, string key) =>
        ForeignTradeCostRules.Allocate(cost, lines, key);

    /// <summary>Kur revizyonu: amount/oldRate*newRate; boş veya sıfır tutarda ya da
    /// geçersiz kurda tutar aynen döner.</summary>
    public static decimal? Revalue(decimal? amount, decimal oldRate, decimal newRate) =>
        amount is null or 0 || oldRate <= 0 || newRate <= 0
            ? amount
            : amount.Value / oldRate * newRate;

    /// <summary>Yönetim onayı geçidi; onay yoksa hata verir.</summary>
    public static void DemandClose(bool approved)
    {
        if (!approved)
        {
            throw new ArgumentException("İhracat Fişi İçin Yönetim Onayı Gerekli!");
        }
    }

    /// <summary>Yükleme ölçüsü: birim sırası 1-4 (palet/kasa/çuval/koli) olan kalemlerin hacim ve
    /// brüt/net kilo toplamı; temel birimde miktar birim çarpanıyla çarpılıp 1. birim ölçüsü kullanılır.
    /// Doluluk yüzdesi = toplam/araç, hacim ve ağırlıktan büyük olanı.</summary>
    public static ExportLoad Load(
        IEnumerable<Dictionary<string, object?>> lines, bool baseUnit, decimal vehicleVolume, decimal vehicleWeight
    )
    {
        decimal volume = 0, gross = 0, net = 0;
        foreach (var line in lines)
        {
            // In base-unit mode every line is measured as unit 1 whatever its BrmSira, so no line
            // is skipped. Otherwise only unit orders 1 to 4 count, and the cast drops any
            // fraction.
            var unit = baseUnit ? 1 : (int)Flag(line, "BrmSira");
            if (unit is >= 1 and <= 4)
            {
                // Example: 10 base units with a unit multiplier of 12 become 120, priced with the
                // Brm1 volume and weights.
                var multiplier = baseUnit ? Flag(line, "BrmCarpani") : 1;
                var quantity = Flag(line, "Miktar") * multiplier;
                volume += quantity * Flag(line, $"Brm{unit}Hacim");
                gross += quantity * Flag(line, $"Brm{unit}BrutKg");
                net += quantity * Flag(line, $"Brm{unit}NetKg");
            }
        }

        // Fill percent is whichever of volume or weight is fuller. Example: 45 of 90 volume gives
        // 50 and 18000 of 24000 kg gives 75, so 75. A zero capacity counts as 0 for that measure.
        return new ExportLoad(volume, gross, net, vehicleVolume, vehicleWeight,
            Math.Max(vehicleVolume == 0 ? 0 : volume / vehicleVolume * 100, vehicleWeight == 0 ? 0 : gross / vehicleWeight * 100));
    }

    /// <summary>
    /// A missing key, null or DBNull reads as 0. Any other value goes through Convert.ToDecimal,
    /// which throws on non-numeric text.
    /// </summary>
    internal static decimal Flag(Dictionary<string, object?> r, string f) =>
        r.GetValueOrDefault(f) is null or DBNull ? 0 : Convert.ToDecimal(r[f]);
}
