using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record DashboardCatalogFolder(int Id, int? ParentId, string Name, string Version);
internal sealed record DashboardCatalogItem(int Id, int? FolderId, string Name, string Description, DateTime? UpdatedAt, bool HasContent, string Version);
/// <summary>A folder ("folder-{id}") or dashboard ("dashboard-{id}") of the catalog tree.</summary>
internal sealed record DashboardCatalogNode(string Key, int Id, bool IsDashboard, string Name, IReadOnlyList<DashboardCatalogNode> Children);
internal sealed record DashboardCatalogFile(string Path, string Xml);
internal sealed record DashboardCatalogShortcut(int UserId, string Name, string? Group = null, string? Image = null, string? Background = null, string? Foreground = null, string? Size = null);
internal sealed record DashboardCatalogTv(int UserId, string Name, bool Default = false);
/// <summary>
/// One catalog command. Revision is the catalog revision the client read; Version the row's own
/// version for row-bound actions; Folder marks Id as a folder.
/// </summary>
internal sealed record DashboardCatalogChange(string Action, string Revision, int Id = 0, bool Folder = false, string Version = "", string? Name = null, int? FolderId = null,
    string? Xml = null, DashboardCatalogFile[]? Files = null, DashboardCatalogShortcut? Shortcut = null, DashboardCatalogTv? Tv = null)
{
    public DashboardCatalogFile[] Files { get; init; } = Files ?? [];
}

internal static class DashboardCatalogRules
{
    /// <summary>
    /// Folders under their parents, dashboards under their folders, ordered by name. A folder whose
    /// parent is missing is not reachable, and neither is anything under it. Admins see every
    /// reachable folder; other users only folders holding a dashboard somewhere below.
    /// </summary>
    internal static IReadOnlyList<DashboardCatalogNode> Tree(IReadOnlyList<DashboardCatalogFolder> folders, IReadOnlyList<DashboardCatalogItem> items, bool admin)
    {
        var known = folders.Select(f => f.Id).ToHashSet();
        var children = folders.ToLookup(f => f.ParentId);
        var dashboards = items.ToLookup(i => i.FolderId is { } id && known.Contains(id) ? id : (int?)null);
        List<DashboardCatalogNode> Level(int? parent, int depth) =>
            [.. children[parent].Where(_ => depth < 50).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(f => new DashboardCatalogNode("folder-" + f.Id, f.Id, false, f.Name, Level(f.Id, depth + 1)))
                .Where(n => admin || Holds(n)),
             .. dashboards[parent].OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(i => new DashboardCatalogNode("dashboard-" + i.Id, i.Id, true, i.Name, []))];
        return Level(null, 0);
    }

    private static bool Holds(DashboardCatalogNode node) => node.IsDashboard || node.Children.Any(Holds);
}

internal static class DashboardCatalogEditing
{
    private static readonly string[] Actions = ["folder", "rename", "move", "copy", "delete", "import", "import-tree", "shortcut", "tv", "tv-delete", "shortcut-delete"];

    /// <summary>The catalog revision: a SHA-256 hex over the JSON of what the user sees.</summary>
    internal static string Revision(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    internal static void Validate(DashboardCatalogChange input)
    {
        if (!Actions.Contains(input.Action)) throw new ArgumentException("Dashboard komutu geçersiz.");
        if (input.Action is "folder" or "rename" or "import" && string.IsNullOrWhiteSpace(input.Name)) throw new ArgumentException("Ad girin.");
        if (input.Action == "shortcut" && input.Shortcut is null || input.Action == "tv" && input.Tv is null) throw new ArgumentException("Bağlantı bilgileri eksik.");
        if (input.Action == "import-tree" && input.Files is not { Length: > 0 and <= 500 }) throw new ArgumentException("Aktarılacak dashboard dosyalarını seçin (en çok 500).");
    }

    /// <summary>A name is trimmed and 1–100 characters, without path separators.</summary>
    internal static string Name(string name)
    {
        var value = name.Trim();
        if (value.Length is 0 or > 100 || value.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0 || value is "." or "..")
            throw new ArgumentException("Ad 1-100 karakter olmalı ve \\ / : * ? \" < > | içermemelidir.");
        return value;
    }

    /// <summary>
    /// A dashboard definition: XML with the root Dashboard, at most 10 MB, read without DTDs. It is
    /// stored as UTF-8 bytes.
    /// </summary>
    internal static byte[] Xml(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > 10_000_000) throw new ArgumentException("Dashboard XML boş veya 10 MB sınırını aşıyor.");
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            if (XDocument.Load(reader).Root?.Name.LocalName != "Dashboard") throw new ArgumentException("Dosya bir dashboard tasarımı değil.");
        }
        catch (XmlException) { throw new ArgumentException("Dashboard XML biçimi geçersiz."); }
        return Encoding.UTF8.GetBytes(xml);
    }

    /// <summary>
    /// A file path inside the imported tree, as "A\B\Name": '/' becomes '\', a trailing ".xml" is
    /// dropped and every part must be a valid name, so the path cannot leave the target folder.
    /// </summary>
    internal static string RelativePath(string path)
    {
        var parts = path.Replace('/', '\\').Trim('\\').Split('\\');
        if (parts.Length > 50) throw new ArgumentException("Klasör yolu 50 düzeyi aşamaz.");
        if (parts[^1].EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) parts[^1] = parts[^1][..^4];
        return string.Join('\\', parts.Select(Name));
    }
}
