/*
 * Stores one grid's saved layout: column visibility, widths and order, paging, sorting, formatting
 * rules, grouping, aggregates, pivot and gridline options.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Server;
internal sealed record GridLayoutData(
    string[] Hidden,
    Dictionary<string, int> Widths,
    string[] Known,
    string[] Order,
    int PageSize = 50,
    string Sort = null,
    bool Descending = false,
    GridFormatRule[] Rules = null,
    string[] GroupBy = null,
    Dictionary<string, string> Aggregates = null,
    bool? AggregateStripOpen = null,
    bool? ToolsOpen = null,
    PivotLayout Pivot = null,
    bool? BandedRows = null,
    bool? HorizontalLines = null,
    bool? VerticalLines = null,
    Dictionary<string, string> Controls = null);
