/*
 * Parses a UBL despatch-advice XML byte array into an IncomingDispatchDocument, and declares a
 * record pairing an integer id with a version string. Loading and the cbc/cac namespaces come from
 * IncomingInvoiceUbl. Parse first requires exactly one DespatchAdvice element whose ID and UUID
 * match what the caller expects. It then reads the header date, party names and tax numbers, and
 * turns each DespatchLine into an IncomingDispatchLine. Every validation failure throws
 * ArgumentException with a Turkish message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Allevik.Platform.Application;

public sealed record IncomingDispatchReference(int Id, string Version);

public static class IncomingDispatchUbl
{
    public static readonly XNamespace Namespace = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2";
    public static IncomingDispatchDocument Parse(byte[] xml, string expectedNumber, string? expectedUuid = null)
    {
        // Take(2) stops after a second match, which is enough to tell "exactly one" apart from
        // "several" without scanning the rest.
        var root = IncomingInvoiceUbl.Load(xml).Descendants(Namespace + "DespatchAdvice").Take(2).ToArray();
        if (root.Length != 1) throw new ArgumentException("UBL içinde tek irsaliye belgesi bekleniyor.");
        var document = root[0]; var cbc = IncomingInvoiceUbl.Cbc; var cac = IncomingInvoiceUbl.Cac; string Text(XElement? node, XName name) => node?.Element(name)?.Value.Trim() ?? "";
        // Uses PartyName/Name when it is non-empty, otherwise falls back to
        // PartyLegalEntity/RegistrationName; yields "" if both are absent.
        string Party(string name) => Text(document.Element(cac + name)?.Element(cac + "Party")?.Element(cac + "PartyName"), cbc + "Name") is { Length: >0 } party ? party : Text(document.Element(cac + name)?.Element(cac + "Party")?.Element(cac + "PartyLegalEntity"), cbc + "RegistrationName");
        // Takes the first PartyIdentification ID whose schemeID is VKN or TCKN, trimmed; yields ""
        // when no such identifier exists.
        string TaxNumber(string name) => document.Element(cac + name)?.Element(cac + "Party")?.Elements(cac + "PartyIdentification").Select(p => p.Element(cbc + "ID")).FirstOrDefault(p => p?.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value.Trim() ?? "";
        string number = Text(document, cbc + "ID"), uuid = Text(document, cbc + "UUID");
        // A blank expectedNumber always fails. A null expectedUuid skips the UUID comparison, but
        // the document's UUID must still be non-empty.
        if (string.IsNullOrWhiteSpace(expectedNumber) || number != expectedNumber || string.IsNullOrEmpty(uuid) || expectedUuid is not null && uuid != expectedUuid)
            throw new ArgumentException("UBL numarası veya ETTN seçilen irsaliye ile uyuşmuyor.");
        // Only the exact yyyy-MM-dd form is accepted, so a value carrying a time part is rejected.
        if (!DateTime.TryParseExact(Text(document, cbc + "IssueDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("UBL irsaliye tarihi geçersiz.");
        decimal Amount(string text, string field)
        {
            // Only a decimal point and a leading sign are allowed, so "1,5" and "1e3" fail. "-1"
            // fails as negative, while "0" passes here.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result) || result < 0) throw new ArgumentException("UBL " + field + " değeri geçersiz.");
            return result;
        }
        var lines = new List<IncomingDispatchLine>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in document.Elements(cac + "DespatchLine"))
        {
            // The check runs before adding, so 5000 lines are accepted and the 5001st throws.
            if (lines.Count >= 5000) throw new ArgumentException("İrsaliye kalem sayısı sınırı aşıldı.");
            // Line numbers compare ordinally after trimming, so "1" and "01" count as distinct.
            string lineNumber = Text(line, cbc + "ID"); if (lineNumber.Length == 0 || !seen.Add(lineNumber)) throw new ArgumentException("UBL kalem numarası boş veya tekrarlı.");
            // A missing DeliveredQuantity becomes "" and fails in Amount rather than defaulting to
            // zero.
            var quantityNode = line.Element(cbc + "DeliveredQuantity"); decimal quantity = Amount(quantityNode?.Value ?? "", "miktar"); if (quantity == 0) throw new ArgumentException("UBL kalem miktarı sıfır olamaz.");
            var item = line.Element(cac + "Item");
            // Price is read from Shipment/GoodsItem/InvoiceLine/Price; with no price the line gets
            // a null price and an empty currency.
            var prices = line.Elements(cac + "Shipment").Elements(cac + "GoodsItem").Elements(cac + "InvoiceLine").Elements(cac + "Price").Elements(cbc + "PriceAmount").ToArray(); if (prices.Length > 1) throw new ArgumentException("Kalem için birden fazla fiyat var; tek fiyat otomatik seçilemez.");
            var price = prices.SingleOrDefault();
            // The unit code comes from DeliveredQuantity's unitCode, then from the line ID's
            // unitCode, then "".
            lines.Add(new(lineNumber, Text(item?.Element(cac + "SellersItemIdentification"), cbc + "ID"), Text(item, cbc + "Name"), Text(item, cbc + "Description"), quantityNode?.Attribute("unitCode")?.Value ?? line.Element(cbc + "ID")?.Attribute("unitCode")?.Value ?? "", quantity, price is null ? null : Amount(price.Value, "fiyat"), price?.Attribute("currencyID")?.Value ?? ""));
        }
        if (lines.Count == 0) throw new ArgumentException("UBL irsaliyesinde kalem bulunamadı.");
        return new(number, uuid, date, Text(document, cbc + "ProfileID"), Text(document, cbc + "DespatchAdviceTypeCode"), TaxNumber("DespatchSupplierParty"), Party("DespatchSupplierParty"), TaxNumber("DeliveryCustomerParty"), Party("DeliveryCustomerParty"), lines.ToArray());
    }
}
