namespace Allevik.Platform.Server.Nostalgic;

internal sealed record NostalgicReport(string Code, string Title, bool Active);

/// <summary>
/// The Nostaljik Compackt reports the menu lists under program 24-3-2. None is defined here.
/// </summary>
internal static class NostalgicReportCatalog
{
    internal static readonly IReadOnlyList<NostalgicReport> All = [];
}
