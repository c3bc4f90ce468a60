/*
 * Carries prepared export output: agent files, a count, warnings, a version string and item
 * dictionaries.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

internal sealed record NcrExportPrepared(
    RetailAgentFile[] Files,
    int Count,
    string[] Warnings,
    string Version,
    Dictionary<string, object>[] Items);
