namespace Allevik.Platform.Server;

/// <summary>
/// What a price quote is for: a document line (the default), an order line, a delivery, a return
/// (the card's return price wins) or a material label (sales, no customer, factor 1).
/// </summary>
internal enum ErpPricePurpose
{
    DocumentLine,
    Order,
    Delivery,
    Return,
    MaterialLabel
}
