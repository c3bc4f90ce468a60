namespace Allevik.Platform.Server;

/// <summary>The home page dashboards.</summary>
internal sealed class DashboardService
{
    /// <summary>
    /// The dashboard definitions by key: the KPI widget tag each shows, and its title. The
    /// definitions do not ship with this checkout, so none is listed.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, (string Tag, string Title)> Definitions = new Dictionary<string, (string Tag, string Title)>();
}
