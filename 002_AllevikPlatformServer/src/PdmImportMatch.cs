/*
 * Pairs one import node with a material's values keyed by string.
 */
using System.Collections.Generic;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record PdmImportMatch(
    PdmImportNode Node,
    Dictionary<string, object> Material);
