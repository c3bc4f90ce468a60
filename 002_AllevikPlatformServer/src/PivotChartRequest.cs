namespace Allevik.Platform.Server;

/// <summary>
/// A chart the report runtime draws as PNG: Type names a chart view type (e.g. "Bar", "Line"),
/// points are grouped into series by Series.
/// </summary>
internal sealed record PivotChartRequest(string Type, string? Title, IReadOnlyList<PivotChartPoint> Points);
internal sealed record PivotChartPoint(string Series, string Argument, decimal Value);
