using System.Collections.Generic;

namespace Allevik.Platform.Contracts;

/// <summary>
/// A choice of a select field: the stored Value and the Label shown.
/// </summary>
public sealed record CardOption(string Value, string Label);
/// <summary>
/// A field of a card form: Tab groups the fields, Kind is text, memo, number, select, lookup,
/// group, label, ...; a select field takes one of Options.
/// </summary>
public sealed record CardField(string Key, string Label, string Tab = "Genel", string Kind = "text", IReadOnlyList<CardOption>? Options = null, bool ReadOnly = false);
