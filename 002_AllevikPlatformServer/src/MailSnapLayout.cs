using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A stored Snap mail design scoped to the task's own data: the data sources saved with the
/// design (SQL connections, Excel files) are dropped, so the mail report runtime binds only the
/// snapshot tables the task's queries produced.
/// </summary>
internal static class MailSnapLayout
{
    internal static byte[] Scoped(byte[] layout)
    {
        XDocument document;
        try { document = XDocument.Load(new MemoryStream(layout)); }
        catch (System.Xml.XmlException) { throw new CardRuleException("Snap tasarımı okunamadı.", 409); }
        if (document.Root?.Name != "SnapDocument") throw new CardRuleException("Snap tasarımı okunamadı.", 409);
        document.Root.Elements("DataSource").Remove();
        using var output = new MemoryStream();
        document.Save(output);
        return output.ToArray();
    }
}
