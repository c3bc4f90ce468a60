/*
 * Groups one PDM import document with its main and warehouse maps, matches, operation and picture
 * rows, and a stamp.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace Allevik.Platform.Server
{
    /// <summary>
    /// Record equality compares these collections by reference, not by their contents.
    /// </summary>
    internal sealed record PdmImportPlan(
        Allevik.Platform.Application.PdmImportDocument Document,
        Dictionary<string, object> Main,
        Dictionary<string, object> Warehouse,
        PdmImportMatch[] Matches,
        List<Dictionary<string, object>> Operations,
        List<Dictionary<string, object>> Pictures,
        string Stamp);
}
