/*
 * Records for a quick-save request holding a scope, source id and version, and numbered rows of
 * field values with an optional image.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Application;

public sealed record MaterialQuickRow(int Row, Dictionary<string, string> Values, string Image = null);

public sealed record MaterialQuickSave(string Scope, int SourceId, string SourceVersion, MaterialQuickRow[] Rows);
