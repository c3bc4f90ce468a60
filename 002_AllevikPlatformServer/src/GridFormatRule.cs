namespace Allevik.Platform.Server;

/// <summary>
/// A conditional format of a grid column: rows whose Column value meets Operator/Value get the
/// colours.
/// </summary>
internal sealed record GridFormatRule(string Column, string Operator, string Value, string Value2 = null, string Background = null, string Foreground = null, bool Bold = false, bool WholeRow = false);
/// <summary>
/// A grid's pivot view: the fields on rows, columns and values, each value with its summary.
/// </summary>
internal sealed record PivotLayout(string[] Rows, string[] Columns, string[] Values, Dictionary<string, string> Summaries = null, bool Open = false);
