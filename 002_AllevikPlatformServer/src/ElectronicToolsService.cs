using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The e-document tools' receipts (e-adisyon, e-müstahsil, e-SMM): the stored file as mailed or
/// shown, and the designer sessions opened for a receipt kind.
/// </summary>
internal sealed class ElectronicToolsService(FormMenu menu, ErpIdentityService identities)
{
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

    /// <summary>
    /// The receipt file as stored: a zip archive gives its single entry. The content must then be the
    /// kind asked for ("pdf" or "xml"), or the stored file is refused with 409.
    /// </summary>
    internal static byte[] ReceiptContent(byte[] stored, string kind)
    {
        var content = stored;
        if (stored.Length > 4 && stored[0] == 'P' && stored[1] == 'K')
        {
            using var zip = new ZipArchive(new MemoryStream(stored), ZipArchiveMode.Read);
            var entries = zip.Entries.Where(e => e.Length > 0).ToList();
            if (entries.Count != 1) throw new CardRuleException("Belge arşivi tek dosya içermiyor.", 409);
            using var entry = entries[0].Open();
            using var copy = new MemoryStream();
            entry.CopyTo(copy);
            content = copy.ToArray();
        }
        var valid = kind switch
        {
            "pdf" => content.AsSpan().StartsWith("%PDF-"u8),
            "xml" => Encoding.UTF8.GetString(content).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<'),
            _ => throw new ArgumentException("Belge dosya türü geçersiz.")
        };
        return valid ? content : throw new CardRuleException("Belge dosyası beklenen biçimde değil.", 409);
    }

    /// <summary>
    /// A plain page of the receipt UBL: parties, date, lines and the payable total. Every text from
    /// the document is HTML-encoded.
    /// </summary>
    internal static string ReceiptHtml(byte[] xml, string number)
    {
        var root = XDocument.Load(new MemoryStream(xml)).Root ?? throw new CardRuleException("UBL boş.", 409);
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        string Party(string name) => root.Element(Cac + name)?.Descendants(Cac + "PartyName").Elements(Cbc + "Name").FirstOrDefault()?.Value
            ?? string.Join(" ", root.Element(Cac + name)?.Descendants(Cac + "Person").Elements().Select(e => e.Value) ?? []);
        var lines = root.Elements().Where(e => e.Name.LocalName.EndsWith("Line", StringComparison.Ordinal) && e.Name.Namespace == Cac).Select(l =>
            "<tr><td>" + E(l.Element(Cac + "Item")?.Element(Cbc + "Name")?.Value) + "</td><td>" + E(l.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith("Quantity", StringComparison.Ordinal))?.Value) +
            "</td><td>" + E(l.Element(Cbc + "LineExtensionAmount")?.Value) + "</td></tr>");
        var total = root.Element(Cac + "LegalMonetaryTotal")?.Element(Cbc + "PayableAmount");
        return "<!doctype html><html lang='tr'><meta charset='utf-8'><title>" + E(number) + "</title><style>body{font:14px Arial;margin:40px;color:#172b42}table{width:100%;border-collapse:collapse}td,th{padding:8px;border:1px solid #ccd5df;text-align:left}</style>" +
            "<h1>" + E(Party("AccountingSupplierParty")) + "</h1><p>Belge No: " + E(number) + " · Tarih: " + E(root.Element(Cbc + "IssueDate")?.Value) + "</p><p>Alıcı: " + E(Party("AccountingCustomerParty")) + "</p>" +
            "<table><tr><th>Ürün / Hizmet</th><th>Miktar</th><th>Tutar</th></tr>" + string.Concat(lines) + "</table><p>Ödenecek: " + E(total?.Value) + " " + E(total?.Attribute("currencyID")?.Value) + "</p></html>";
    }

    /// <summary>
    /// A "receipt:{tool}" designer session is served only to the user and company that opened it,
    /// while that user may still read the tool's program.
    /// </summary>
    internal async Task<WebReportDesignSession> ReceiptDesignerScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        if (!session.Kind.StartsWith("receipt:", StringComparison.Ordinal)) throw new ErpAccessDeniedException();
        var mode = ElectronicToolsRules.Mode(session.Kind["receipt:".Length..]);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (session.UserId != user.Id || session.CompanyId != menu.AktifSirket?.Id || session.Company != menu.SirketNo ||
            !await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, mode.Program))
            throw new ErpAccessDeniedException();
        return session;
    }
}
