namespace Allevik.Platform.Application;

/// <summary>
/// A stock level a document line trips: Kind is "negative" or "safety"; Blocking stops the save
/// (level 2), otherwise it needs confirmation (level 1).
/// </summary>
public sealed record InvoiceStockIssue(string Kind, bool Blocking, string Message = "");

public static class InvoiceStockRules
{
    /// <summary>
    /// The warehouse parameters' levels: 2 stops, 1 warns, anything else skips that check. The
    /// negative check compares the outgoing quantity with the stock; the safety check with the
    /// stock less the sales reservations and the safety stock. Example: stock 50, reserved 0,
    /// safety 10 and outgoing 45 pass the negative check but trip the safety check.
    /// </summary>
    public static IEnumerable<InvoiceStockIssue> Check(decimal available, decimal quantity, decimal reserved, int negativeLevel, int safetyLevel, decimal safetyStock)
    {
        if (negativeLevel is 1 or 2 && available < quantity) yield return new("negative", negativeLevel == 2);
        if (safetyLevel is 1 or 2 && available - reserved - safetyStock < quantity) yield return new("safety", safetyLevel == 2);
    }

    public static InvoiceStockIssue Describe(InvoiceStockIssue issue, string code, string name, decimal available, decimal quantity, decimal reserved, decimal safetyStock) =>
        issue with
        {
            Message = (issue.Kind == "negative" ? "Negatif Stok" : "Güvenli Stok") + (issue.Blocking ? " Seviye İşlem Durduruldu: " : " Seviye Uyarısı: ") + code + " " + name
                + $" (Stok {available:0.####}, Çıkış {quantity:0.####}" + (issue.Kind == "safety" ? $", Rezerve {reserved:0.####}, Güvenli Stok {safetyStock:0.####})" : ")")
        };
}
