using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

/// <summary>
/// JSON options that write every decimal as an invariant string, digit for digit ("12.50"), so
/// no amount passes through a binary floating point number on the way to the browser. Api uses
/// the web defaults (camelCase); Report keeps the names as they are.
/// </summary>
internal static class ErpDecimalJson
{
    internal static readonly JsonSerializerOptions Api = new(JsonSerializerDefaults.Web) { Converters = { new ExactDecimal() } };
    internal static readonly JsonSerializerOptions Report = new() { Converters = { new ExactDecimal() } };

    sealed class ExactDecimal : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.String
                ? decimal.Parse(reader.GetString()!, NumberStyles.Number, CultureInfo.InvariantCulture)
                : reader.GetDecimal();

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }
}
