/*
 * Reads a versioned navigation XML file into modules of loose items and folders, each list sorted
 * by its order attribute. Each module then passes through four expansion steps that may insert
 * extra menu rows. Each step either returns the module unchanged or returns a copy built with
 * `with`. ItemCount starts as loose items plus folder items, and each step adds the rows it
 * inserts. Duplicate item or module ids are rejected only after all expansions, so inserted rows
 * are checked too.
 */
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>Modül/menü kataloğu; salt okunur, mutasyonsuz.</summary>
internal sealed partial class NavigationCatalog
{
    internal IReadOnlyList<NavigationModule> Modules { get; }
    internal int SourceNodeCount { get; }

    internal NavigationCatalog(string path)
    {
        // Prohibiting DTDs and nulling the resolver stops DTD and external entity processing;
        // input over 4,000,000 characters makes loading throw.
        using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_000_000 });
        var root = XDocument.Load(reader).Root ?? throw new InvalidOperationException("Menü kataloğu boş.");
        // A missing version attribute casts to null and fails the comparison, so only an explicit
        // "1" is accepted.
        if (root.Name != "navigation" || (string?)root.Attribute("version") != "1") throw new InvalidOperationException("Menü kataloğu sürümü geçersiz.");
        // Source nodes are only counted, never parsed; the count is 0 when the sourceNodes element
        // is absent.
        SourceNodeCount = root.Element("sourceNodes")?.Elements("node").Count() ?? 0;
        Modules = (root.Element("modules")?.Elements("module") ?? Array.Empty<XElement>()).Select(m =>
        {
            var items = m.Elements("item").Select(ParseItem).OrderBy(i => i.Order).ToArray();
            // A folder without an order attribute throws from the int cast rather than defaulting.
            var folders = m.Elements("folder").Select(f => new NavigationFolder(Required(f, "name"), (int)f.Attribute("order")!, f.Elements("item").Select(ParseItem).OrderBy(i => i.Order).ToArray())).OrderBy(f=>f.Order).ToArray();
            return new NavigationModule(Required(m, "id"), Required(m, "name"), (int)m.Attribute("order")!, items.Length + folders.Sum(f => f.Items.Count), items, folders);
        }).Select(ExpandBudgetConsole).Select(ExpandOrderLinkAudit).Select(ExpandNostalgic).Select(BusinessHoursNavigation.Expand).ToArray();
        var all = Modules.SelectMany(m => m.Items.Concat(m.Folders.SelectMany(f => f.Items))).Select(i => i.Id).ToArray();
        if (all.Distinct().Count() != all.Length || Modules.Select(m => m.Id).Distinct().Count() != Modules.Count) throw new InvalidOperationException("Menü kataloğunda tekrarlı kimlik var.");
    }
    static NavigationModule ExpandNostalgic(NavigationModule module)
    {
        // SingleOrDefault throws if more than one item carries code 24-3-2, so the code must be
        // unique within the module.
        var parent = module.Items.Concat(module.Folders.SelectMany(f => f.Items)).SingleOrDefault(i => i.Code == "24-3-2");
        if (parent is null) return module;
        // Ids count down from the base, so active reports get -2403200, -2403201 and so on, with
        // orders 1, 2 and so on.
        var children = Allevik.Platform.Server.Nostalgic.NostalgicReportCatalog.All.Where(r => r.Active).Select((r, i) => new NavigationItem(-2403200 - i, r.Title + " (Nostaljik Compackt)", "24-3-2-" + r.Code, i + 1, 3)).ToArray();
        // The parent is taken out of every folder, and folders left empty are dropped. A new
        // folder named after the parent, holding the parent followed by the reports, is then
        // sorted in by the parent's order.
        var folders = module.Folders.Select(f => f with { Items = f.Items.Where(i => i.Id != parent.Id).ToArray() }).Where(f => f.Items.Count > 0).Append(new NavigationFolder(parent.Name, parent.Order, new[]{parent}.Concat(children).ToArray())).OrderBy(f => f.Order).ToArray();
        return module with { Items = module.Items.Where(i => i.Id != parent.Id).ToArray(), Folders = folders, ItemCount = module.ItemCount + children.Length };
    }
    // Bütçe modülüne Bütçe Hedef Konsolu satırı ekler.
    static NavigationModule ExpandBudgetConsole(NavigationModule module)
    {
        var all = module.Items.Concat(module.Folders.SelectMany(f => f.Items)).ToArray();
        // Code 34-2-006 is preferred over 34-2-001. With a sibling order of 6, the new row gets
        // order 7.
        var sibling = all.FirstOrDefault(i => i.Code == "34-2-006") ?? all.FirstOrDefault(i => i.Code == "34-2-001");
        // The name check makes the insertion happen at most once, even if the XML already lists
        // the row.
        if (sibling is null || all.Any(i => i.Name == "Bütçe Hedef Konsolu")) return module;
        var item = new NavigationItem(-342007, "Bütçe Hedef Konsolu", "34-2-007", sibling.Order + 1, sibling.Type);
        // Contains uses record equality, so a folder matches if it holds an item whose fields are
        // all equal to the sibling's.
        var folder = module.Folders.FirstOrDefault(f => f.Items.Contains(sibling));
        return folder is null
            ? module with { Items = module.Items.Append(item).ToArray(), ItemCount = module.ItemCount + 1 }
            : module with { Folders = module.Folders.Select(f => f == folder ? f with { Items = f.Items.Append(item).ToArray() } : f).ToArray(), ItemCount = module.ItemCount + 1 };
    }
    // Sipariş-Sevk bağlantı denetim ekranını ekler.
    static NavigationModule ExpandOrderLinkAudit(NavigationModule module)
    {
        var all = module.Items.Concat(module.Folders.SelectMany(f => f.Items)).ToArray();
        var sibling = all.FirstOrDefault(i => i.Code == "2-2-3");
        if (sibling is null || all.Any(i => i.Name == "Sipariş Sevk Bağlantı Denetim Ekranı")) return module;
        var item = new NavigationItem(-2221801, "Sipariş Sevk Bağlantı Denetim Ekranı", "2-2-18", sibling.Order + 1, sibling.Type);
        // Unlike the budget step, the folder is found by comparing ids only.
        var folder = module.Folders.FirstOrDefault(f => f.Items.Any(i => i.Id == sibling.Id));
        return folder is null
            ? module with { Items = module.Items.Append(item).ToArray(), ItemCount = module.ItemCount + 1 }
            : module with { Folders = module.Folders.Select(f => f == folder ? f with { Items = f.Items.Append(item).ToArray() } : f).ToArray(), ItemCount = module.ItemCount + 1 };
    }
    static string Required(XElement element, string attribute)
    {
        var value = (string?)element.Attribute(attribute);
        // Both a missing attribute and an empty one throw.
        return string.IsNullOrEmpty(value) ? throw new InvalidOperationException("Menü kataloğunda zorunlu alan eksik.") : value;
    }
    /// <summary>
    /// Missing id, order or type attributes throw from the int casts.
    /// </summary>
    internal static NavigationItem ParseItem(XElement x) => new((int)x.Attribute("id")!, Required(x, "name"), Required(x, "code"), (int)x.Attribute("order")!, (int)x.Attribute("type")!);
}
