/*
 * Sends an e-dispatch through the built bridge executable against a local provider server, then
 * reads the result back from that server. Each test instance starts its own provider server,
 * locates the bridge in the server project's build output, and calls
 * OutgoingDispatchService.Deliver with a snapshot whose portal address points at that server.
 * Received then asks the bridge's dispatchUsers operation for the receiver labels the provider
 * recorded. A successful send therefore shows the receiver's label, and a refused one leaves an
 * empty list. Dispose stops the server.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using EInvoiceProviders;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// The e-dispatch send's request and reply (OutgoingDispatchService.Deliver, reached below its
/// licence check and database reads) through ElectronicBridgeTransport, the bridge the server build
/// copies into its Configuration/ElectronicBridge, and the providers' stand-in.
/// </summary>
public sealed class EDispatchBridgeTests : IDisposable
{
    readonly WebApplication providers = ProviderStub.Start("http://127.0.0.1:0");
    readonly ElectronicBridgeTransport transport;

    public EDispatchBridgeTests()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The build configuration name is the folder above the framework folder (bin/Debug/net10.0
        // gives Debug), so the bridge path follows the same configuration.
        var configuration = directory.Parent!.Name;
        while (!File.Exists(Path.Combine(directory.FullName, "Allevik.sln"))) directory = directory.Parent!;
        var bridge = Path.Combine(directory.FullName, "002_AllevikPlatformServer", "bin", configuration, "net10.0", "Configuration", "ElectronicBridge", "ObroTia.exe");
        transport = new(new ConfigurationBuilder().AddInMemoryCollection([KeyValuePair.Create("Erp:ElectronicBridgePath", bridge)]).Build());
    }

    public void Dispose() => providers.StopAsync().GetAwaiter().GetResult();

    /// <summary>
    /// The password argument becomes the integrator password, so a test can make the provider
    /// refuse the send by passing an empty one.
    /// </summary>
    OutgoingDispatchService.Snapshot Dispatch(string password) => new(
        new() { ["Id"] = 7, ["No"] = "IRS2026000007", ["SirketKodu"] = "01", ["Tarih"] = new DateTime(2026, 12, 13, 9, 30, 0) },
        [new() { ["Miktar"] = 5m, ["MalzemeAdi"] = "Un 25 kg", ["MalzemeKodu"] = "UN25" }],
        new() { ["VergiNo"] = "2222222222", ["Adi"] = "Deniz Market Ltd.", ["EIrsaliyePkEtiketi"] = "urn:mail:irsaliyepk@deniz" },
        new() { ["VNo"] = "1111111111", ["TicariUnvani"] = "Allevik Gıda A.Ş.", ["EntegratorTuru"] = 0, ["EntegratorKullaniciAdi"] = "allevik",
            ["EntegratorSifre"] = password, ["EirsaliyePortalAdresi"] = providers.Address() + "/DespatchWS" }, "");

    /// <summary>
    /// Only the transport is supplied, because Deliver runs below the licence check and database
    /// reads. Build(dispatch) produces the document that is sent.
    /// </summary>
    Task<System.Text.Json.JsonElement> Deliver(OutgoingDispatchService.Snapshot dispatch) =>
        new OutgoingDispatchService(null!, null!, null!, null!, null!, null!, transport).Deliver(dispatch, OutgoingDispatchService.Build(dispatch), default);

    // The receiver labels the stand-in registered from the dispatches it took.
    async Task<string> Received() => (await transport.Execute(new() { Operation = "dispatchUsers", Provider = "smart", Endpoint = providers.Address() + "/QueryDespatchWS",
        Username = "allevik", Password = "s3cret", ReceiverTaxId = "2222222222" }, default)).GetProperty("value").GetProperty("rows").ToString();

    [Fact]
    public async Task DispatchIsSentThroughTheBridgeAndReadBackFromTheProvider()
    {
        var answer = await Deliver(Dispatch("s3cret"));
        Assert.Equal("IRS2026000007", answer.GetProperty("value").GetProperty("no").GetString());
        Assert.Contains("urn:mail:irsaliyepk@deniz", await Received());
    }

    [Fact]
    public async Task RefusedSendEndsWithTheBridgesTextAndNothingSent()
    {
        // With an empty password the provider refuses. Deliver turns that refusal into a
        // CardRuleException with status 502 and the bridge's text.
        var refused = await Assert.ThrowsAsync<CardRuleException>(() => Deliver(Dispatch("")));
        Assert.Equal(502, refused.Status);
        Assert.StartsWith("E-İrsaliye · Gönderim: Entegratör SOAP işlemini reddetti. Açıklama: Kullanıcı adı ve şifre başlıkları gerekli.", refused.Message);
        Assert.Equal("[]", await Received());
    }
}
