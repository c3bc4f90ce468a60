using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

internal sealed partial class NavigationCatalog
{
    string source = "";

    internal static NavigationCatalog Load(string path) => new(path) { source = path };

    /// <summary>
    /// Checks the web assets the catalog lists (&lt;assets&gt;&lt;asset path=".." sha256=".."/&gt;)
    /// against the files under webRoot. A missing or changed file gives the message that stops
    /// startup; a catalog listing none gives null.
    /// </summary>
    internal string? TamperedAssetMessage(string? webRoot)
    {
        using var reader = XmlReader.Create(source, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_000_000 });
        foreach (var asset in XDocument.Load(reader).Root?.Element("assets")?.Elements("asset") ?? [])
        {
            string relative = (string?)asset.Attribute("path") ?? "", expected = (string?)asset.Attribute("sha256") ?? "";
            string file = Path.GetFullPath(Path.Combine(webRoot ?? "", relative));
            if (webRoot == null || !File.Exists(file)
                || !string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))), expected, StringComparison.OrdinalIgnoreCase))
                return "Uygulama dosyası değiştirilmiş veya eksik: " + relative;
        }
        return null;
    }
}
