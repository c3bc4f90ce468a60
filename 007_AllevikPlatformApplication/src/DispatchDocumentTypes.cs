namespace Allevik.Platform.Application;

/// <summary>
/// The dispatch (irsaliye) types: each is its invoice type plus 10, so 18 is the sales dispatch
/// of sales invoice 8 and 11 the purchase dispatch of purchase invoice 1.
/// </summary>
public static class DispatchDocumentTypes
{
    /// <summary>
    /// The print program of sales and purchase dispatches.
    /// </summary>
    public static string Program(string kind) => kind switch
    {
        "sales" => "2-2-2",
        "purchases" => "3-2-2",
        _ => throw new ArgumentException("İrsaliye türü geçersiz.")
    };

    /// <summary>
    /// The display name; "" for a type without one.
    /// </summary>
    public static string Label(int type) => type switch
    {
        11 => "Alım İrsaliyesi",
        12 => "Müstahsil İrsaliyesi",
        13 => "Toptan Satış İade İrsaliyesi",
        16 => "Alım İade İrsaliyesi",
        17 => "Perakende Satış İrsaliyesi",
        18 => "Toptan Satış İrsaliyesi",
        _ => ""
    };
}
