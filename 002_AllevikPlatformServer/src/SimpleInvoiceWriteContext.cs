namespace Allevik.Platform.Server;

/// <summary>
/// The company, user and department a simple sales invoice is written for.
/// </summary>
internal sealed record SimpleInvoiceWriteContext(string Company, int UserId, string LoginName, string UserName, string Department);
