using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The Panorama web service's SOAP wire: the envelope and service namespaces and the checked
/// service address taken from the parameter row.
/// </summary>
internal static class PanoramaWire
{
    internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    internal static readonly XNamespace Ns = "http://tempuri.org/";

    /// <summary>
    /// An absolute http(s) address without user info; anything else is refused before a request
    /// is sent.
    /// </summary>
    internal static Uri Address(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo != "")
            throw new ArgumentException("Panorama servis adresi geçersiz.");
        return uri;
    }

    /// <summary>
    /// The save call: the entity class and its records with the source's login. The operation and
    /// wrapper names are a guess, after the listing call's ("...EntitySetWithPacketLogin").
    /// </summary>
    internal static XDocument Request(PanoramaRow p, string entity, IEnumerable<XElement> records) =>
        PanoramaSoapSession.Envelope("SaveEntitySetWithLogin", [new XElement(Ns + "strEntityName", entity), new XElement(Ns + "objEntitySet", records), .. PanoramaSoapSession.Credentials(p)]);

    /// <summary>
    /// One record; empty values are left out. Version 0 services read each value by its xsi:type
    /// (SOAP encoded), later ones take plain elements (a guess: the checkout names versions 0–2 only).
    /// </summary>
    internal static XElement Entity(string entity, int version, IEnumerable<(PanoramaRemoteField Field, object? Value)> fields) =>
        new(Ns + entity, version == 0 ? new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema") : null,
            fields.Where(f => f.Value is not null).Select(f => new XElement(Ns + f.Field.Name, version == 0 ? new XAttribute(Xsi + "type", "xsd:" + f.Field.Type) : null, f.Value)));

    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
}
