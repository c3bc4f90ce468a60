namespace Allevik.Platform.Application;

/// <summary>
/// Dispatch (irsaliye) document types (Belgeler.Turu 11–19) and the programs of the sales and
/// purchase dispatch screens.
/// </summary>
public static class DispatchDocumentTypes
{
    static readonly Dictionary<int, string> Labels = new()
    {
        [11] = "Alım İrsaliyesi", [12] = "Alım İade İrsaliyesi", [13] = "Satış İade İrsaliyesi",
        [15] = "Emanet Giriş İrsaliyesi", [16] = "Emanet Çıkış İrsaliyesi",
        [17] = "Toptan Satış İrsaliyesi", [18] = "Perakende Satış İrsaliyesi", [19] = "Sevk İrsaliyesi"
    };

    public static string Program(string kind) => kind switch
    {
        "sales" => "2-2-2",
        "purchases" => "3-2-2",
        _ => throw new ArgumentException("İrsaliye türü geçersiz.")
    };

    public static string Label(int type) => Labels.TryGetValue(type, out var label) ? label : throw new ArgumentException("İrsaliye türü geçersiz.");

    /// <summary>
    /// Sales dispatches (17, 18, 16, 19) and sales returns (13); purchase dispatches (11, 15) and
    /// purchase returns (12). A company may show sales returns among purchases (salesReturns) and
    /// purchase returns among sales (purchaseReturns); a moved return leaves its own list.
    /// </summary>
    public static int[] Types(string kind, bool salesReturns, bool purchaseReturns) => kind switch
    {
        "sales" => [17, 18, 16, 19, .. salesReturns ? Array.Empty<int>() : [13], .. purchaseReturns ? [12] : Array.Empty<int>()],
        "purchases" => [11, 15, .. purchaseReturns ? Array.Empty<int>() : [12], .. salesReturns ? [13] : Array.Empty<int>()],
        _ => throw new ArgumentException("İrsaliye türü geçersiz.")
    };

    /// <summary>
    /// The invoice type a dispatch is billed with: a wholesale dispatch (17) by a wholesale sales
    /// invoice (8), every other dispatch by the invoice ten below its own type (11 by 1, 13 by 3).
    /// </summary>
    public static int InvoiceType(int type) => type == 17 ? 8 : type - 10;
}
