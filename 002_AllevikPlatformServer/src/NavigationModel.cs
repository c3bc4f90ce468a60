namespace Allevik.Platform.Server;

/// <summary>
/// A module of the menu: its own items, its folders, and the number of items in both.
/// </summary>
internal sealed record NavigationModule(string Id, string Name, int Order, int ItemCount,
    IReadOnlyList<NavigationItem> Items, IReadOnlyList<NavigationFolder> Folders);

internal sealed record NavigationFolder(string Name, int Order, IReadOnlyList<NavigationItem> Items);

/// <summary>
/// A menu entry: Code is the ERP program code the screen opens and is checked against.
/// </summary>
internal sealed record NavigationItem(int Id, string Name, string Code, int Order, int Type);

/// <summary>
/// The business-hours entries of the menu. The catalog file lists none of its own, so a module
/// passes unchanged, and every module stays visible.
/// </summary>
internal static class BusinessHoursNavigation
{
    internal static NavigationModule Expand(NavigationModule module) => module;

    internal static NavigationModule[] Visible(IReadOnlyList<NavigationModule> modules, bool admin) => modules.ToArray();
}
