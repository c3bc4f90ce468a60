namespace Allevik.Platform.Application;

public static class ChequeReceiptRules
{
    /// <summary>
    /// A card moves at a positive rate of at most 100,000,000.
    /// </summary>
    public static void DemandLine(ChequeReceiptLine line)
    {
        if (line.Rate is <= 0 or > 100000000) throw new ArgumentException("İşlem bordrosu kalem kuru geçersiz.");
    }
}
