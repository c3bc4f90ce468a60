/*
 * Turns browser grid values into nullable values, whatever JSON token carries them. Each nested
 * converter first asks Lenient.Text for trimmed text or null, then parses that text. The int and
 * decimal converters skip that step when the token is already a JSON number. The int, decimal and
 * date writers emit JSON null for a missing value.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

/// <summary>
/// Grid values that arrive from the browser as text or as JSON numbers/booleans alike. A blank
/// string reads as a null Value; text that is no number or date is refused as bad input.
/// </summary>
[JsonConverter(typeof(Converter))]
public readonly record struct LenientString(string? Value)
{
    sealed class Converter : JsonConverter<LenientString>
    {
        public override LenientString Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => new(Lenient.Text(ref reader));
        public override void Write(Utf8JsonWriter writer, LenientString value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
    }
}

[JsonConverter(typeof(Converter))]
public readonly record struct LenientInt(int? Value)
{
    sealed class Converter : JsonConverter<LenientInt>
    {
        /// <summary>
        /// A number token goes through GetInt32, which throws on a fraction. Text goes through
        /// Lenient.Number and decimal.ToInt32, which truncates toward zero, so "12,7" gives 12; a
        /// value outside int range throws OverflowException.
        /// </summary>
        public override LenientInt Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => new(reader.TokenType == JsonTokenType.Number ? reader.GetInt32() : Lenient.Number(Lenient.Text(ref reader)) is { } n ? decimal.ToInt32(n) : null);
        public override void Write(Utf8JsonWriter writer, LenientInt value, JsonSerializerOptions options) { if (value.Value is { } v) writer.WriteNumberValue(v); else writer.WriteNullValue(); }
    }
}

[JsonConverter(typeof(Converter))]
public readonly record struct LenientDecimal(decimal? Value)
{
    sealed class Converter : JsonConverter<LenientDecimal>
    {
        /// <summary>
        /// Text goes through Lenient.Number, so "1.234,5" gives 1234.5 and a blank string gives
        /// null.
        /// </summary>
        public override LenientDecimal Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => new(reader.TokenType == JsonTokenType.Number ? reader.GetDecimal() : Lenient.Number(Lenient.Text(ref reader)));
        public override void Write(Utf8JsonWriter writer, LenientDecimal value, JsonSerializerOptions options) { if (value.Value is { } v) writer.WriteNumberValue(v); else writer.WriteNullValue(); }
    }
}

[JsonConverter(typeof(Converter))]
public readonly record struct LenientDateTime(DateTime? Value)
{
    sealed class Converter : JsonConverter<LenientDateTime>
    {
        public override LenientDateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var text = Lenient.Text(ref reader);
            // A blank or null token gives a null date rather than an error.
            if (text is null) return new(null);
            // ISO first, then the Turkish day.month.year form the grid shows.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) || DateTime.TryParse(text, Lenient.Turkish, DateTimeStyles.None, out date)) return new(date);
            throw new JsonException("Tarih değeri okunamadı.");
        }
        /// <summary>
        /// Writes ISO 8601 text, which the invariant attempt in Read parses back.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, LenientDateTime value, JsonSerializerOptions options) { if (value.Value is { } v) writer.WriteStringValue(v); else writer.WriteNullValue(); }
    }
}

/// <summary>
/// The number culture is chosen per value by whether it has a comma, so "1.234" without a comma
/// reads as 1.234, not 1234.
/// </summary>
static class Lenient
{
    internal static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// A number token keeps its raw UTF-8 text, so no digits are lost before parsing. A boolean
    /// becomes "true" or "false", which the number and date readers then refuse, and an array or
    /// object throws.
    /// </summary>
    internal static string? Text(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.String => string.IsNullOrWhiteSpace(reader.GetString()) ? null : reader.GetString()!.Trim(),
        JsonTokenType.Number => System.Text.Encoding.UTF8.GetString(reader.ValueSpan),
        JsonTokenType.True => "true",
        JsonTokenType.False => "false",
        JsonTokenType.Null => null,
        _ => throw new JsonException("Beklenmeyen değer türü.")
    };

    /// <summary>
    /// "1234.5" and "1.234,5" both read as 1234.5: a comma makes the text Turkish.
    /// </summary>
    internal static decimal? Number(string? text) => text is null ? null
        : decimal.TryParse(text, NumberStyles.Number, text.Contains(',') ? Turkish : CultureInfo.InvariantCulture, out var n) ? n
        : throw new JsonException("Sayı değeri okunamadı.");
}
