/*
 * Turns sitemap XML into at most eight documentation update entries. The XML is loaded with DTDs
 * prohibited, no resolver and a two-million-character cap. Only absolute https links on the docs
 * host are kept, and they must use the default port, carry no user info and sit under the product
 * path but not be its root. Duplicates are dropped, the newest lastmod comes first with path order
 * breaking ties, and titles come from the last path segment.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
namespace Allevik.Platform.Server; internal sealed record HomeRailUpdate(string Title,string Category,string Url);
/// <summary>
/// A missing or unparsable lastmod becomes DateTimeOffset.MinValue, so undated pages sort after
/// every dated one.
/// </summary>
internal static class HomeRailUpdates { internal static HomeRailUpdate[] Parse(string content){using var e=new StringReader(content);var s=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=2_000_000};using var r=XmlReader.Create(e,s);var d=XDocument.Load(r);XNamespace ns="http://www.sitemaps.org/schemas/sitemap/0.9";return d.Descendants(ns+"url").Select(x=>new{url=x.Element(ns+"loc")?.Value,modified=DateTimeOffset.TryParse(x.Element(ns+"lastmod")?.Value,CultureInfo.InvariantCulture,DateTimeStyles.None,out var v)?v:DateTimeOffset.MinValue}).Where(x=>Uri.TryCreate(x.url,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.Host=="docs.allevik.example"&&u.IsDefaultPort&&string.IsNullOrEmpty(u.UserInfo)).Select(x=>new{uri=new Uri(x.url!),x.modified}).Where(x=>x.uri.AbsolutePath.StartsWith("/allevik-erp-bulut/",StringComparison.Ordinal)&&x.uri.AbsolutePath.TrimEnd('/')!="/allevik-erp-bulut").DistinctBy(x=>x.uri.AbsoluteUri,StringComparer.Ordinal).OrderByDescending(x=>x.modified).ThenBy(x=>x.uri.AbsolutePath,StringComparer.Ordinal).Take(8).Select(x=>new HomeRailUpdate(Title(x.uri),"Allevik ERP Bulut",x.uri.AbsoluteUri)).ToArray();}
/// <summary>
/// One slug has a fixed title. Other slugs have hyphens turned into spaces and are title-cased
/// under tr-TR rules, so "ithalat-islemleri" becomes "İthalat İslemleri", with a dotted capital İ.
/// </summary>
private static string Title(Uri uri){var s=uri.AbsolutePath.TrimEnd('/').Split('/');var t=Uri.UnescapeDataString(s[^1]);return t=="kurulum-ve-genel-dokumanlar"?"Kurulum ve Genel Dokümanlar":CultureInfo.GetCultureInfo("tr-TR").TextInfo.ToTitleCase(t.Replace('-',' '));}}
