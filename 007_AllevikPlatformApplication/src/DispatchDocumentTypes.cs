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
    /// Sales dispatches go out of stock (17, 18, 16, 19); returns are listed only when asked.
    /// </summary>
    public static int[] Types(string kind, bool salesReturns, bool purchaseReturns) => kind switch
    {
        "sales" => salesReturns ? [17, 18, 16, 19, 13] : [17, 18, 16, 19],
        "purchases" => purchaseReturns ? [11, 15, 12] : [11, 15],
        _ => throw new ArgumentException("İrsaliye türü geçersiz.")
    };
}
