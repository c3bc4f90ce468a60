/*
 * Bundles a header map, five lists of loosely typed row maps and a version string into one record.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Server;

/// <summary>
/// Record equality compares these collections by reference, not by their contents.
/// </summary>
internal sealed record LantekNewEditorGraph(
    Dictionary<string, object> Header,
    List<Dictionary<string, object>> Lines,
    List<Dictionary<string, object>> Materials,
    List<Dictionary<string, object>> Stages,
    List<Dictionary<string, object>> Documents,
    List<Dictionary<string, object>> Images,
    string Version
);
