/*
 * Runs the built bridge executable under mono, one process per call, against a provider server
 * that each test instance starts. Each call sends one JSON request on standard input and reads one
 * JSON reply from standard output. Bridge fills in default credentials and checks that the exit
 * code agrees with the reply. Value requires a successful object value, Ubl builds base64 UBL
 * documents with fixed parties and total, and Text walks a dotted path through a reply. Tests
 * chain operations on one document id, so each call sees the provider state the previous call
 * left, for example a cancel followed by a query. Fresh GUIDs keep documents from different tests
 * apart.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EInvoiceProviders;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Allevik.Tests;

/// <summary>Runs the built bridge (005_ObroTia) under mono against the providers' stand-in.</summary>
public sealed class ElectronicBridgeTests : IDisposable
{
    readonly WebApplication providers = ProviderStub.Start("http://127.0.0.1:0");
    /// <summary>
    /// Joins the provider server's bound address and a service path. Tests also pass relative or
    /// unreachable endpoints on purpose.
    /// </summary>
    string Url(string service) => providers.Address() + "/" + service;

    public void Dispose() => providers.StopAsync().GetAwaiter().GetResult();

    /// <summary>Runs the bridge with request (plus Operation, when given, and test credentials).</summary>
    static JsonNode Bridge(object request, string operation = null)
    {
        var baseDirectory = new DirectoryInfo(AppContext.BaseDirectory);
        var root = baseDirectory;
        while (!File.Exists(Path.Combine(root.FullName, "Allevik.sln"))) root = root.Parent!;
        // The bridge is taken from its own project's net48 output, under the same configuration
        // name as the running test build.
        var exe = Path.Combine(root.FullName, "005_ObroTia", "bin", baseDirectory.Parent!.Name, "net48", "ObroTia.exe");
        // The request is round-tripped through JSON to get a mutable object. TryAdd then fills in
        // credentials only where the request does not set them, so explicit empty or custom values
        // survive.
        var input = JsonNode.Parse(JsonSerializer.Serialize(request))!.AsObject();
        input.TryAdd("Username", "allevik");
        input.TryAdd("Password", "s3cret");
        // A given operation overrides any Operation already in the request.
        if (operation != null) input["Operation"] = operation;
        // UTF8Encoding(false) writes no byte order mark ahead of the JSON on standard input.
        using var process = Process.Start(new ProcessStartInfo("mono") { ArgumentList = { exe }, RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false) })!;
        process.StandardInput.Write(input.ToJsonString());
        // Closing standard input marks the end of the request for the bridge.
        process.StandardInput.Close();
        // Standard output is read to the end before WaitForExit, so a large reply cannot block on
        // a full pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var reply = JsonNode.Parse(output)!;
        // The bridge must exit with 0 exactly when its reply reports success, and with 1
        // otherwise.
        Assert.Equal((bool)reply["success"]! ? 0 : 1, process.ExitCode);
        return reply;
    }

    /// <summary>
    /// When the reply has no value, the test fails with the bridge's own error text. Otherwise the
    /// value must be a JSON object.
    /// </summary>
    static object Value(JsonNode reply) => Assert.IsType<JsonObject>(reply["value"] ?? throw new Xunit.Sdk.XunitException(reply["error"]?.ToString()));

    static string Ubl(string root, string uuid, string id, string profile = "TICARIFATURA")
    {
        // A DespatchAdvice root uses the despatch supplier and delivery customer parties. Every
        // other root uses the accounting parties.
        var (supplier, customer) = root == "DespatchAdvice" ? ("DespatchSupplierParty", "DeliveryCustomerParty") : ("AccountingSupplierParty", "AccountingCustomerParty");
        static string Party(string tag, string vkn, string name) => $"<cac:{tag}><cac:Party><cac:PartyIdentification><cbc:ID schemeID=\"VKN\">{vkn}</cbc:ID></cac:PartyIdentification><cac:PartyName><cbc:Name>{name}</cbc:Name></cac:PartyName></cac:Party></cac:{tag}>";
        // Parties and amount are fixed: sender tax id 1111111111, receiver tax id 2222222222,
        // payable 120.00 in TRY. Later checks expect these values back, such as invoice_total
        // 120.00 and the receiver's name as destination title.
        var xml = $"<{root} xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:{root}-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" +
            $"<cbc:ProfileID>{profile}</cbc:ProfileID><cbc:ID>{id}</cbc:ID><cbc:UUID>{uuid}</cbc:UUID><cbc:IssueDate>2026-12-13</cbc:IssueDate><cbc:DocumentCurrencyCode>TRY</cbc:DocumentCurrencyCode>" +
            Party(supplier, "1111111111", "Allevik Gıda A.Ş.") + Party(customer, "2222222222", "Deniz Market Ltd.") +
            $"<cac:LegalMonetaryTotal><cbc:PayableAmount currencyID=\"TRY\">120.00</cbc:PayableAmount></cac:LegalMonetaryTotal></{root}>";
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
    }

    /// <summary>
    /// Numeric segments index arrays and all others index properties. For example,
    /// "value.rows.0.etiket" reads reply["value"]["rows"][0]["etiket"]. String nodes come back as
    /// raw text and booleans as "true" or "false".
    /// </summary>
    static string Text(JsonNode reply, string path) => path.Split('.').Aggregate(reply, (node, key) => int.TryParse(key, out var i) ? node![i]! : node![key]!).ToString();

    [Fact]
    public void TestListReturnsWhatWasSentInTheDayWindow()
    {
        var uuid = Guid.NewGuid().ToString();
        Value(Bridge(new { Provider = "smart", Operation = "sendInvoice", InvoiceEndpoint = Url("InvoiceWS"), Content = Ubl("Invoice", uuid, "ALV1"), Uuid = uuid, Number = "ALV1", Date = "2026-12-13", Receiver = "urn:mail:pk@deniz" }));
        // Date and Number carry the start and end days of the window. This window covers the send
        // day, so the sent invoice must appear with its UUID and total.
        var outbox = Bridge(new { Provider = "smart", Operation = "testList", DeliveryType = "2", Endpoint = Url("QueryDocumentWS"), Date = "2026-12-13", Number = "2026-12-13", Response = "IssueDate" });
        Assert.Contains(outbox["value"]!["items"]!.AsArray(), row => row!["document_uuid"]!.ToString() == uuid && row["invoice_total"]!.ToString() == "120.00");
        // This window ends the day before the send, so it must list nothing.
        var earlier = Bridge(new { Provider = "smart", Operation = "testList", DeliveryType = "2", Endpoint = Url("QueryDocumentWS"), Date = "2026-12-01", Number = "2026-12-12", Response = "IssueDate" });
        Assert.Empty(earlier["value"]!["items"]!.AsArray());
    }

    [Fact]
    public void ReceiptsAreSentUpdatedQueriedDownloadedAndCancelled()
    {
        var uuid = Guid.NewGuid().ToString();
        var voucher = new { Provider = "smart", DeliveryType = "mm", Endpoint = Url("EArchiveVoucherWS"), Uuid = uuid, Number = "MKB1", Date = "2026-12-13", Content = Ubl("CreditNote", uuid, "MKB1"), Format = "XML", Explanation = "Yanlış miktar" };
        // The same voucher goes through send, update, query, download and cancel. The cancelled
        // flag reads "0" before the cancel and "1" after it.
        Assert.Equal("true", Text(Bridge(voucher, "receiptSend"), "value.success"));
        Assert.Equal("true", Text(Bridge(voucher, "receiptUpdate"), "value.success"));
        Assert.Equal("0", Text(Bridge(voucher, "receiptQuery"), "value.cancelled"));
        Assert.Contains(uuid, Encoding.UTF8.GetString(Convert.FromBase64String(Text(Bridge(voucher, "receiptDownload"), "value.content"))));
        Value(Bridge(voucher, "producerCancel"));
        Assert.Equal("1", Text(Bridge(voucher, "receiptQuery"), "value.cancelled"));
        // A second cancel of the same voucher must fail.
        Assert.False((bool)Bridge(voucher, "producerCancel")["success"]!);
        // Reuses the voucher's UUID under another delivery type and endpoint. The query must
        // return this receipt's own number.
        var receipt = new { Provider = "smart", DeliveryType = "adisyon", Endpoint = Url("EReceiptWS"), Uuid = uuid, Number = "ADS1", Date = "2026-12-13", Content = Ubl("Invoice", uuid, "ADS1") };
        Assert.Equal("true", Text(Bridge(receipt, "receiptSend"), "value.success"));
        Assert.Equal("ADS1", Text(Bridge(receipt, "receiptQuery"), "value.document_id"));
    }

    [Fact]
    public void CreditsFallWithEachDocumentSent()
    {
        var credits = new { Provider = "smart", Operation = "invoiceCredits", Endpoint = Url("EArchiveInvoiceWS"), SenderTaxId = "1111111111" };
        // Invoice credits are counted before and after one archive invoice is sent. The count must
        // drop by exactly one.
        var before = int.Parse(Text(Bridge(credits), "value.remaining"));
        var uuid = Guid.NewGuid().ToString();
        Value(Bridge(new { Provider = "smart", Operation = "sendInvoice", Archive = true, InvoiceEndpoint = Url("EArchiveInvoiceWS"), Content = Ubl("Invoice", uuid, "ARS1", "EARSIVFATURA"), Uuid = uuid, Number = "ARS1", Date = "2026-12-13" }));
        Assert.Equal(before - 1, int.Parse(Text(Bridge(credits), "value.remaining")));
        // Dispatch credits are compared with the invoice count from before the send. The check
        // holds only if both counters start equal and the send leaves dispatch credits untouched.
        Assert.Equal(before, int.Parse(Text(Bridge(new { Provider = "smart", Operation = "dispatchCredits", Endpoint = Url("DespatchWS"), SenderTaxId = "1111111111" }), "value.remaining")));
    }

    [Fact]
    public void SentArchiveInvoiceIsQueriedDownloadedAndCancelledOnce()
    {
        var uuid = Guid.NewGuid().ToString();
        // Format selects the PDF download, and Explanation is the reason sent with the cancel.
        var archive = new { Provider = "smart", Archive = true, InvoiceEndpoint = Url("EArchiveInvoiceWS"), Content = Ubl("Invoice", uuid, "ARS2", "EARSIVFATURA"), Uuid = uuid, Number = "ARS2", Date = "2026-12-13", Format = "PDF", Explanation = "Hatalı tutar" };
        Value(Bridge(archive, "sendInvoice"));
        Assert.Equal("Deniz Market Ltd.", Text(Bridge(archive, "sentQuery"), "value.destination_title"));
        // Latin1 maps each byte to one character, so the binary PDF header can be compared as
        // text.
        Assert.StartsWith("%PDF", Encoding.Latin1.GetString(Convert.FromBase64String(Text(Bridge(archive, "sentDownload"), "value.content"))));
        Value(Bridge(archive, "cancelArchive"));
        Assert.Equal("1", Text(Bridge(archive, "sentQuery"), "value.cancelled"));
        Assert.False((bool)Bridge(archive, "cancelArchive")["success"]!);
    }

    [Fact]
    public void DispatchIsValidatedSentAndUpdated()
    {
        var uuid = Guid.NewGuid().ToString();
        var dispatch = new { Provider = "smart", InvoiceEndpoint = Url("DespatchWS"), Content = Ubl("DespatchAdvice", uuid, "IRS1"), Uuid = uuid, Number = "IRS1", Date = "2026-12-13", Receiver = "urn:mail:irsaliye@deniz" };
        Value(Bridge(dispatch, "validateDispatch"));
        // An update before the dispatch has been sent must fail. After the send, the same update
        // succeeds.
        Assert.False((bool)Bridge(dispatch, "updateDispatch")["success"]!);
        Value(Bridge(dispatch, "sendDispatch"));
        Value(Bridge(dispatch, "updateDispatch"));
        var users = Bridge(new { Provider = "smart", Operation = "dispatchUsers", Endpoint = Url("QueryDespatchWS"), ReceiverTaxId = "2222222222" });
        Assert.Equal("urn:mail:irsaliye@deniz", Text(users, "value.rows.0.etiket"));
        // The with copy keeps every field but wraps the same id in an Invoice root, which dispatch
        // validation must reject.
        Assert.Contains("geçersiz", Text(Bridge(dispatch with { Content = Ubl("Invoice", uuid, "IRS1") }, "validateDispatch"), "error"));
    }

    [Fact]
    public void OutgoingInvoiceThroughEdmIsSentCheckedAndLabelled()
    {
        var uuid = Guid.NewGuid().ToString();
        // Password is set here, so Bridge's TryAdd keeps it and the later with copy can blank it
        // out.
        var edm = new { Provider = "edm", Endpoint = Url("EFaturaEDMPort"), Content = Ubl("Invoice", uuid, "EDM1"), Uuid = uuid, Number = "EDM1", SenderTaxId = "1111111111", Sender = "urn:mail:gb@allevik", ReceiverTaxId = "2222222222", Receiver = "urn:mail:pk@deniz", Password = "s3cret" };
        Value(Bridge(edm, "validateInvoice"));
        Value(Bridge(edm, "sendInvoice"));
        Assert.Equal("true", Text(Bridge(edm, "users"), "value.success"));
        Assert.Equal("Deniz Market Ltd.", Text(Bridge(edm, "taxpayerLabels"), "value.rows.0.TITLE"));
        Assert.Equal("1300", Text(Bridge(edm, "outgoingStatus"), "value.GIB_STATUS_CODE"));
        // With the password blanked, the provider's credential error must reach the reply.
        Assert.Contains("Kullanıcı adı veya şifre hatalı", Text(Bridge(edm with { Password = "" }, "outgoingStatus"), "error"));
    }

    [Fact]
    public void GibEnvelopeSendNeedsTheEchoedHashAndReportsItsStatus()
    {
        var envelope = Guid.NewGuid().ToString();
        using var zipped = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing it at
        // the end of the using block writes the zip's central directory before ToArray copies the
        // bytes.
        using (var zip = new System.IO.Compression.ZipArchive(zipped, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var entry = new StreamWriter(zip.CreateEntry(envelope + ".xml").Open()))
            entry.Write($"<StandardBusinessDocument><StandardBusinessDocumentHeader><DocumentIdentification><InstanceIdentifier>{envelope}</InstanceIdentifier></DocumentIdentification></StandardBusinessDocumentHeader></StandardBusinessDocument>");
        var data = zipped.ToArray();
        // The zip's name and its single entry both carry the envelope id. Hash is the uppercase
        // hex MD5 of the exact zip bytes sent.
        var gib = new { Provider = "gib", Endpoint = Url("EFaturaPortType"), Number = envelope + ".zip", Content = Convert.ToBase64String(data), Hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data)), Uuid = envelope };
        Value(Bridge(gib, "send"));
        // A hash that does not match the content must make the send fail.
        Assert.False((bool)Bridge(gib with { Hash = "0" }, "send")["success"]!);
        Assert.Equal("1300", Text(Bridge(gib, "status"), "value.code"));
    }

    [Fact]
    public void IncomingInvoiceThroughUyumsoftIsListedDownloadedAndAnswered()
    {
        var uuid = Guid.NewGuid().ToString();
        // Date comes from the clock rather than a fixed day. The RED response with its explanation
        // is what the later respond call sends.
        var uyumsoft = new { Provider = "uyumsoft", Endpoint = Url("Integration"), Content = Ubl("Invoice", uuid, "UYM1"), Uuid = uuid, Number = "UYM1", Receiver = "urn:mail:pk@deniz", Date = DateTime.Now.ToString("yyyy-MM-dd"), Format = "XML", Response = "RED", Explanation = "Eksik teslimat" };
        Value(Bridge(uyumsoft, "sendInvoice"));
        Assert.Contains(Bridge(uyumsoft, "list")["value"]!["items"]!.AsArray(), row => row!["InvoiceId"]!.ToString() == uuid);
        Assert.Contains("UYM1", Encoding.UTF8.GetString(Convert.FromBase64String(Text(Bridge(uyumsoft, "download"), "value.content"))));
        Value(Bridge(uyumsoft, "respond"));
        // After a RED response, the document status must read Rejected.
        Assert.Equal("Rejected", Text(Bridge(uyumsoft, "status"), "value.documentStatuses.0.Status"));
    }

    [Fact]
    public void InvalidInputAndProviderFaultsAreReportedWithoutDetails()
    {
        var invalid = "E-dönüşüm bağlantı/işlem parametreleri geçersiz.";
        // Each of these requests fails input checks: an empty endpoint, a relative endpoint, an
        // unknown operation, and a blank explanation on a response. Each must produce the same
        // generic message.
        Assert.Equal(invalid, Text(Bridge(new { Provider = "smart", Operation = "testList", Endpoint = "" }), "error"));
        Assert.Equal(invalid, Text(Bridge(new { Provider = "smart", Operation = "testList", Endpoint = "QueryDocumentWS" }), "error"));
        Assert.Equal(invalid, Text(Bridge(new { Provider = "smart", Operation = "delete", Endpoint = Url("QueryDocumentWS") }), "error"));
        Assert.Contains(invalid, Text(Bridge(new { Provider = "smart", Operation = "respond", InvoiceEndpoint = Url("InvoiceWS"), Response = "RED", Explanation = " " }), "error"));
        // Empty credentials in the request override Bridge's defaults. The provider's fault text
        // must come through, but the endpoint's host must not appear in it.
        var fault = Text(Bridge(new { Provider = "smart", Operation = "status", Endpoint = Url("QueryDocumentWS") + "?x=1", Uuid = "x", Username = "", Password = "" }), "error");
        Assert.Contains("Kullanıcı adı ve şifre başlıkları gerekli", fault);
        Assert.DoesNotContain("127.0.0.1", fault);
        // Nothing listens on this local port, so the bridge must report the provider as
        // unreachable.
        Assert.Contains("ulaşılamadı", Text(Bridge(new { Provider = "smart", Operation = "status", Endpoint = "http://127.0.0.1:9/QueryDocumentWS", Uuid = "x" }), "error"));
    }
}
