/*
 * Works out which navigation modules and program codes a membership package (0, 1 or 2) may reach,
 * and trims navigation trees to match. Package 2 gets every module listed in
 * Configuration/navigation.xml under the content root, while packages 0 and 1 take their module
 * names from WebLicensePackageCatalog.BaseModules. Program codes are read from the same file and
 * cached per package, but module sets are read again on each call.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

internal sealed class MembershipPackagePrograms
{
    private IWebHostEnvironment environment;
    /// <summary>
    /// Maps package number to its set of item codes; filled lazily by Programs.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, HashSet<string>> programCache;

    public MembershipPackagePrograms(IWebHostEnvironment environment)
    {
        this.environment = environment;
        programCache = new();
    }

    internal HashSet<string> Modules(int package)
    {
        // Only 0, 1 and 2 are valid; other values throw before the file is read.
        if (package is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(package));
        var document = System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(environment.ContentRootPath, "Configuration","navigation.xml"));
        // Module names compare case-insensitively, so "Sales" and "sales" match.
        return package == 2
            ? document.Root!.Element("modules")!.Elements("module").Select(m => (string)m.Attribute("name")!).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : WebLicensePackageCatalog.BaseModules(package).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An out-of-range package throws from Modules inside LoadPrograms, so nothing is stored for
    /// it.
    /// </summary>
    internal HashSet<string> Programs(int package) => programCache.GetOrAdd(package, LoadPrograms);

    private HashSet<string> LoadPrograms(int package)
    {
        var modules = Modules(package);
        var document = System.Xml.Linq.XDocument.Load(Path.Combine(environment.ContentRootPath, "Configuration", "navigation.xml"));
        // Takes the code of every item anywhere under each allowed module, folders included, and
        // compares codes case-sensitively.
        return document.Root!.Element("modules")!.Elements("module").Where(m => modules.Contains((string)m.Attribute("name")!)).SelectMany(m => m.Descendants("item")).Select(i => (string)i.Attribute("code")!).ToHashSet(StringComparer.Ordinal);
    }

    internal NavigationModule[] Filter(IReadOnlyList<NavigationModule> modules, int package)
    {
        var allowed = Modules(package);
        return modules.Where(m => allowed.Contains(m.Name)).Select(m =>
        {
            var items = m.Items.Where(Visible).ToArray();
            // Folders left with no visible items are dropped; for example, a module with 3 visible
            // items and folders holding 2 and 0 visible items keeps one folder and gets ItemCount
            // 5.
            var folders = m.Folders.Select(f => f with { Items = f.Items.Where(Visible).ToArray() }).Where(f => f.Items.Count > 0).ToArray();
            return m with { Items = items, Folders = folders, ItemCount = items.Length + folders.Sum(f => f.Items.Count) };
        }).ToArray();
    }

    /// <summary>
    /// Items with any of these four codes are hidden from every package.
    /// </summary>
    internal static bool Visible(NavigationItem item) => item.Code is not ("99-001" or "99-014" or "99-021" or "99-022");

}
