using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>
/// Builds the search parameter element of a VisionPlus SOAP search call, one child per criterion;
/// dates travel as xs:dateTime.
/// </summary>
internal static class VisionPlusSearchSchema
{
    internal static XElement[] Create(XNamespace ns, string parameter, Dictionary<string, object?> criteria) =>
        [new XElement(ns + parameter, criteria.Select(c => new XElement(ns + c.Key,
            c.Value is DateTime date ? XmlConvert.ToString(date, XmlDateTimeSerializationMode.Unspecified) : c.Value)))];
}
