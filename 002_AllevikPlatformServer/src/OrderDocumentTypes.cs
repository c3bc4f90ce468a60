namespace Allevik.Platform.Server;

/// <summary>
/// An order kind: Type is Siparisler.Turu (2 received/sales, 1 given/purchase orders), Program its
/// screen's rights program.
/// </summary>
internal sealed record OrderMode(string Kind, int Type, string Program);

internal static class OrderDocumentTypes
{
    internal static OrderMode Get(string? kind) => kind switch
    {
        "sales" => new("sales", 2, "2-2-3"),
        "purchases" => new("purchases", 1, "3-2-3"),
        _ => throw new ArgumentException("Sipariş türü geçersiz.")
    };
}
