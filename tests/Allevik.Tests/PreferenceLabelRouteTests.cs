using System.Text;
using System.Xml.Linq;
using Allevik.Platform.Server;
using EInvoiceProviders;
using Xunit;

namespace Allevik.Tests;

// The grid layout save under /api/preferences and the taxpayer label check, through the real Main; the check's GİB
// user list query against the providers' stand-in.
public class PreferenceLabelRouteTests
{
    // A layout without its grid is refused; a whole one reaches the preferences store, which has no database here.
    [Fact]
    public async Task GridLayoutIsSavedThroughThePreferencesStore()
    {
        var http = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/preferences/grid-layout", """{"form":"cariler","grid":" ","layout":{"pageSize":100}}""");
        Assert.True(status == 400 && body.Contains("Tablo düzeni geçersiz"), body);
        (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/preferences/grid-layout", """{"form":"cariler","grid":"list","layout":{"hidden":["Kodu"],"pageSize":100}}""");
        Assert.True(status == 409 && body.Contains("Örnek ortam"), body);
    }

    // A check without a saved card is refused; a card's check is refused without a database.
    [Fact]
    public async Task TaxpayerLabelCheckNeedsASavedCardAndTheDatabase()
    {
        var http = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/customer-cards/taxpayer-labels/check", """{"dispatch":true}""");
        Assert.True(status == 409 && body.Contains("önce cari hesabı kaydedin"), body);
        (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/customer-cards/taxpayer-labels/check", """{"customerId":1,"dispatch":true}""");
        Assert.True(status == 409 && body.Contains("mükellef etiket kontrolü yapılamaz"), body);
    }

    // The labels registered at the provider by a sent invoice: the receiver's as PK, the sender's as GB.
    [Fact]
    public async Task GibUserLabelsComeFromTheProvidersList()
    {
        var providers = ProviderStub.Start("http://127.0.0.1:0");
        try
        {
            static string Party(string name, string id) => $"<{name}><Party><PartyIdentification><ID>{id}</ID></PartyIdentification></Party></{name}>";
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", invoice = "http://invoiceservice.entegrator.com/";
            var send = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(invoice + "sendInvoice", new XElement("documents",
                new XElement("xmlContent", $"<Invoice><UUID>{Guid.NewGuid()}</UUID>{Party("AccountingSupplierParty", "1111111111")}{Party("AccountingCustomerParty", "2222222222")}</Invoice>"),
                new XElement("sourceUrn", "urn:mail:gb@allevik"), new XElement("destinationUrn", "urn:mail:pk@deniz")))));
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("Username", "allevik");
            http.DefaultRequestHeaders.Add("Password", "s3cret");
            Assert.Contains(">000</code>", await (await http.PostAsync(providers.Address() + "/InvoiceWS", new StringContent(send.ToString(), Encoding.UTF8, "text/xml"))).Content.ReadAsStringAsync());
            // The taxpayer-check account is blank, so the integrator account is used.
            using var gib = new ErpGibUserClient(new Dictionary<string, object?> { ["MukellefKontrolEntegratorUserName"] = " ", ["EntegratorKullaniciAdi"] = "allevik", ["EntegratorSifre"] = "s3cret" },
                null, providers.Address() + "/edonusum/api/document/getGibUser");
            Assert.Equal(["urn:mail:pk@deniz"], await gib.Labels("2222222222 ", "Invoice", "PK", default));
            Assert.Equal(["urn:mail:gb@allevik"], await gib.Labels("1111111111", "Invoice", "GB", default));
            Assert.Empty(await gib.Labels("2222222222", "Invoice", "GB", default));
            // The check's verdict: a registered card whose stored PK label is no longer listed has its label changed.
            Assert.Equal(new Allevik.Platform.Contracts.TaxpayerLabelResult(true, "urn:mail:pk@deniz", "", "E-Fatura Kullanıcısı Etiket Değişmiş!"), await TaxpayerLabelService.Verdict(gib, "2222222222",
                new Dictionary<string, object?> { ["Efatura"] = true, ["EfaturaPkEtiketi"] = "urn:mail:eski@deniz", ["EfaturaGbEtiketi"] = "urn:mail:gb@deniz" }, "Efatura", "Invoice", "E-Fatura", default));
        }
        finally { await providers.StopAsync(); }
    }
}
