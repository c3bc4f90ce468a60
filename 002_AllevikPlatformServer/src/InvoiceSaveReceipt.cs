namespace Allevik.Platform.Server;

/// <summary>
/// A sales invoice written for another document (a contract period, a consignment difference):
/// its id, number and version, named as the screens receive them.
/// </summary>
internal sealed record InvoiceSaveReceipt(int id, string number, string version);
