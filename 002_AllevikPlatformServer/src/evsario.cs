/*
 * Declares immutable positional record types that carry command and source data as plain values
 * with value-based equality; none of them holds any behaviour.
 */
using ExcelDataReader;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Allevik.Platform.Server
{
    /// <summary>
    /// Only Scope, Version and Action are required; FileId defaults to 0, Name and Content to null,
    /// and Description and Group to empty strings.
    /// </summary>
    internal sealed record LantekNewFileCommand(
        string Scope,
        string Version,
        string Action,
        int FileId = 0,
        string Name = null,
        string Content = null,
        string Description = "",
        string Group = "");
    internal sealed record LantekNewLineDelete(string Scope, string Version, int LineId);
    /// <summary>
    /// Parts, Sheets and Totals are lists of rows, each row mapping string keys to untyped values.
    /// </summary>
    internal sealed record LantekNewSourceData(
        string Job,
        List<Dictionary<string, object>> Parts,
        List<Dictionary<string, object>> Sheets,
        List<Dictionary<string, object>> Totals,
        string Version,
        string SettingsVersion,
        string MaterialCode);
    /// <summary>
    /// Selected holds integers; the three flags default to false and Version to an empty string.
    /// </summary>
    internal sealed record LantekNewImportCommand(
        string Scope,
        string Job,
        string SourceVersion,
        int RequestId,
        int[] Selected,
        bool Pieces = false,
        bool ContinueLinked = false,
        string Version = "",
        bool Confirmed = false);
}
