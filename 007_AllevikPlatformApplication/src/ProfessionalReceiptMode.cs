namespace Allevik.Platform.Application;

/// <summary>
/// The professional service receipts (serbest meslek makbuzu) among the invoice document types:
/// type 5 is the receipt received (purchases, program 3-2-6), type 10 the receipt issued (sales,
/// program 2-2-6).
/// </summary>
public sealed record ProfessionalReceiptMode(int Type, string Kind, string Program, string Title)
{
    public static ProfessionalReceiptMode Get(int type) => type switch
    {
        5 => new(5, "purchases", "3-2-6", "Alınan Serbest Meslek Makbuzu"),
        10 => new(10, "sales", "2-2-6", "Kesilen Serbest Meslek Makbuzu"),
        _ => throw new ArgumentException("Serbest meslek makbuzu türü geçersiz.")
    };
}
