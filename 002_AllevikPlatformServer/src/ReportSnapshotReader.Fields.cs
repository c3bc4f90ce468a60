using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// The names the other parts read the constructor's services under.
/// </summary>
internal sealed partial class ReportSnapshotReader
{
    private readonly FormMenu argo = menu;
    private readonly ErpIdentityService argp = identities;
    private readonly ErpDatabaseSettings argq = settings;
    private readonly ReportDataCatalog argr = catalog;
    private readonly InvoiceEditorService? argt = dispatches, argw = invoicePrint;
    private readonly IConfiguration? argu = configuration;
    private readonly OrderEditorService? argy = orders;
    private readonly CustomerStatementService? argz = statements;
}
