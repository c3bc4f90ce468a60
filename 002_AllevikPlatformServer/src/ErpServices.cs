namespace Allevik.Platform.Server;

/// <summary>
/// The ERP service: demo data when DemoMode is on, the SQL Server database otherwise.
/// </summary>
internal interface IERPService;
internal sealed class DemoERPService : IERPService;
internal sealed class SqlERPService : IERPService;

/// <summary>
/// Sends ERP mail over the typed HttpClient it is given.
/// </summary>
internal sealed class ErpEmailSender(HttpClient http)
{
    readonly HttpClient http = http;
}
