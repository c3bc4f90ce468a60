namespace Allevik.Platform.Server;

/// <summary>
/// Business log area of a record (2 is the current account, as the customer card logs it).
/// </summary>
internal enum BusinessArea
{
    CurrentAccount = 2
}

/// <summary>
/// Business log operation: 0 writes of a card, 1 a change of one of its flags.
/// </summary>
internal enum BusinessOperation
{
    Card = 0,
    Flag = 1
}

/// <summary>
/// HareketModul of a current account movement: 3 is a trade document (invoice).
/// </summary>
internal enum SaleModule
{
    Trade = 3
}
