using System.Xml.Linq;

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
}
