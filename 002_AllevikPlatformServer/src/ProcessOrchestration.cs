/*
 * Wraps the given fields in a SOAP 1.1 envelope, posts it to an integration endpoint, and returns
 * the operation's Result element. The reply is read into a size-capped buffer and parsed with DTDs
 * prohibited. A Fault, a non-success status, or a reply lacking the expected Response/Result pair
 * each raises CardRuleException with 502. Call is a shortcut for the tempuri contract namespace;
 * CallIn takes any namespace, which sets both the body element namespace and the SOAPAction
 * header. The file also declares the record holding an invoice cancellation party's kind, account
 * id, settlement rows and account dictionaries.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Http;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Bir entegrasyon bağlantısının gerçek SOAP uç noktasını çağıran ince istemci.
/// </summary>
// Kök adres ve SOAPAction ad alanı çağrı dışından gelir; servis sözleşmesi işlem adıyla açılır.
internal sealed class IntegrationSoapClient(HttpClient http)
{
    /// <summary>
    /// Default contract namespace; Call passes the same URI as a literal string rather than this
    /// field.
    /// </summary>
    internal static readonly XNamespace Ns = "http://tempuri.org/";
    internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    internal async Task<XElement> Call(string address, string operation, CancellationToken ct, params XElement[] fields)
        => await CallIn(address, "http://tempuri.org/", operation, ct, fields);

    // SOAPAction ad alanı sabit değil: bazı uç noktalar farklı bir ad alanı ister.
    // Çağıran ad alanını belirtebilir.
    internal async Task<XElement> CallIn(string address, string contract, string operation,
        CancellationToken ct, params XElement[] fields)
    {
        // The contract string names the operation element and is also used to look up the Response
        // and Result elements, so it must match the namespace the endpoint replies in.
        XNamespace ns = contract;
       var envelope = new XDocument(
            new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body",
                    new XElement(ns + operation, fields))));

        var uri = FourIntegrationCompany.Address(address);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        // Belge ad alanı + işlem adı: SOAPAction çoğu uç noktada "tempuri + operasyon" tam URI'sidir.
        _ = request.Headers.TryAddWithoutValidation("SOAPAction",
            "\"" + contract.TrimEnd('/') + "/" + operation + "\"");

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is pulled in
        // chunks below and the size cap applies before the whole body is held in memory.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        // Gövde sınırlı boyutta ve DTD kapalı okunur.
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), ct)) > 0)
        {
            // Checked before each write, so the buffer never passes 32,000,000 bytes: with
            // 31,999,000 buffered and 8,192 just read, the sum 32,007,192 throws.
            if (buffer.Length + read > 32_000_000L)
                throw new CardRuleException("Entegrasyon servis yanıtı boyut sınırını aşıyor.", 502);
            buffer.Write(chunk, 0, read);
        }
        // Rewind, since the writes left the position at the end and the reader would otherwise see
        // no data.
        buffer.Position = 0;
        using var reader = System.Xml.XmlReader.Create(buffer,
            new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32_000_000L });
        var doc = XDocument.Load(reader);
        var body = doc.Root?.Element(Soap + "Body");
        // The Fault check runs before the status check, so a failed status whose body carries a
        // Fault reports the rejection message.
        if (body?.Element(Soap + "Fault") is not null)
            throw new CardRuleException("Entegrasyon servisi işlemi reddetti. Bağlantı tanımı ve servis yetkilerini kontrol edin.", 502);
        if (!response.IsSuccessStatusCode)
            throw new CardRuleException("Entegrasyon servisinden başarılı HTTP yanıtı alınamadı.", 502);
        // For an operation named GetX this expects Body/GetXResponse/GetXResult in the contract
        // namespace and returns that element itself.
        return body?.Element(ns + operation + "Response")?.Element(ns + operation + "Result")
            ?? throw new CardRuleException("Entegrasyon servis yanıtının sözleşmesi beklenen biçimde değil.", 502);
    }
}

internal sealed record InvoiceCancellationParty(
    string Kind,
    int AccountId,
    List<InvoiceSettlementRow> Rows,
    List<Dictionary<string, object?>> Accounts,
    bool ProjectSupported = true);
