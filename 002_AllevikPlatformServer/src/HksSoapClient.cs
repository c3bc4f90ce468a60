namespace Allevik.Platform.Server;

/// <summary>
/// An HKS (Hal Kayıt Sistemi) service account: its service address and credentials.
/// </summary>
internal sealed record HksConnection(string ServiceUrl, string UserName, string Password);

/// <summary>
/// An HKS operation by its SOAP action name.
/// </summary>
internal sealed record HksOperation(string Name);

/// <summary>
/// The HKS SOAP client the server registers as its IHksRemote. Nothing reads from HKS yet, so no
/// operation is implemented; a read says so.
/// </summary>
internal sealed class HksSoapClient(HttpClient? http) : IHksRemote
{
    readonly HttpClient http = http ?? new HttpClient();

    public Task<List<Dictionary<string, string>>> Read(HksConnection connection, HksOperation operation, DateTimeOffset now, CancellationToken ct) =>
        throw new NotSupportedException("HKS işlemi desteklenmiyor: " + operation.Name);
}
