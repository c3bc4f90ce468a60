namespace Allevik.Platform.Server;

/// <summary>
/// Business log module codes.
/// </summary>
internal static class BusinessLogType
{
    internal const int BankAccount = 7;
}

/// <summary>
/// Business log document codes for bank account operations: the program number of the screen that
/// runs them (4-1-6 accounts, 4-1-17 live directory).
/// </summary>
internal static class BusinessLogOperation
{
    internal const int BalanceRefresh = 6;
    internal const int DirectoryRefresh = 17;
}
