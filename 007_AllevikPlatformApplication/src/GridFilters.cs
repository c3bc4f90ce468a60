using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

/// <summary>
/// One grid column filter: field, operator and the value typed.
/// </summary>
public sealed record GridFilter([property: JsonPropertyName("field")] string Field, [property: JsonPropertyName("operator")] string Operator, [property: JsonPropertyName("value")] string Value);

/// <summary>
/// The grid filters a list sends as JSON ([{"field":"code","operator":"contains","value":"A"}]), checked
/// against the fields the list allows and their kind (text or number).
/// </summary>
public static class GridFilters
{
  static readonly string[] TextOperators = ["eq", "neq", "contains", "startsWith", "endsWith", "empty", "notEmpty"];
  static readonly string[] NumberOperators = ["eq", "neq", "gt", "gte", "lt", "lte", "empty", "notEmpty"];

  /// <summary>
  /// The customer list's fields, with its extra columns (CustomerExtraColumns).
  /// </summary>
  public static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string>
  {
    ["id"] = "number", ["code"] = "text", ["name"] = "text", ["type"] = "number", ["typeName"] = "text", ["active"] = "text",
    ["usage"] = "text", ["sector"] = "text", ["city"] = "text", ["district"] = "text", ["alias"] = "text", ["taxId"] = "text",
    ["taxNumber"] = "text", ["taxOffice"] = "text", ["phone"] = "text", ["email"] = "text", ["address"] = "text",
    ["balance"] = "number", ["debit"] = "number", ["credit"] = "number", ["currencyBalance"] = "number", ["currencyCode"] = "text",
    ["blocked"] = "text", ["erpBolgeKodu"] = "text", ["erpAltBolgeKodu"] = "text", ["balanceUsd"] = "number", ["balanceEur"] = "number",
    ["balanceGbp"] = "number", ["balanceLocal"] = "number", ["balanceHidden"] = "number", ["balanceNormal"] = "number"
  };

  /// <summary>
  /// At most 20 filters with values of at most 100 characters; an unknown field or an operator its
  /// kind has not is an ArgumentException, and so is a number filter whose value is no number.
  /// </summary>
  public static IReadOnlyList<GridFilter> Parse(string? filters, IReadOnlyDictionary<string, string>? fields = null)
  {
    fields ??= Fields;
    if (string.IsNullOrWhiteSpace(filters)) return [];
    GridFilter[] parsed;
    try
    {
      using var document = JsonDocument.Parse(filters);
      parsed = document.RootElement.EnumerateArray().Select(e => new GridFilter(
        e.GetProperty("field").GetString() ?? "", e.GetProperty("operator").GetString() ?? "",
        e.TryGetProperty("value", out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "")).ToArray();
    }
    catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
    {
      throw new ArgumentException("Tablo filtresi geçersiz.");
    }
    if (parsed.Length > 20) throw new ArgumentException("En fazla 20 tablo filtresi kullanılabilir.");
    foreach (var filter in parsed)
    {
      if (!fields.TryGetValue(filter.Field, out var kind) || filter.Value.Length > 100
          || !(kind == "number" ? NumberOperators : TextOperators).Contains(filter.Operator)
          || kind == "number" && filter.Operator is not ("empty" or "notEmpty") && !decimal.TryParse(filter.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
        throw new ArgumentException("Tablo filtresi geçersiz: " + filter.Field);
    }
    return parsed;
  }

  /// <summary>
  /// Decides a number comparison on its own; null leaves the row to the text comparison (and to
  /// empty/notEmpty). A value that is no number fails every comparison.
  /// </summary>
  public static bool? MatchSpecial(object? value, GridFilter filter)
  {
    if (filter.Operator is "empty" or "notEmpty" || !Fields.TryGetValue(filter.Field, out var kind) || kind != "number") return null;
    if (value is null || !decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
      return false;
    var given = decimal.Parse(filter.Value, NumberStyles.Number, CultureInfo.InvariantCulture);
    return filter.Operator switch
    {
      "eq" => number == given, "neq" => number != given, "gt" => number > given, "gte" => number >= given,
      "lt" => number < given, "lte" => number <= given, _ => false
    };
  }
}
