/*
 * Normalizes dates to Unspecified-kind wall-clock values. Local values are first converted into
 * the "Turkey Standard Time" zone. Read reparses a JSON element's text with tr-TR culture and
 * returns DateTime.MinValue for undefined, null or unparsable input.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Application;

public static class ErpJsonDates
{
    public static DateTime TypedWallClock(JsonElement value) => WallClock(JsonConvert.DeserializeObject<DateTime>(value.GetRawText()));

    public static DateTime WallClock(DateTime date)
    {
        if (date.Kind == DateTimeKind.Local)
        {
            // Utc and Unspecified values skip conversion and keep their clock reading, only losing
            // their kind.
            date = TimeZoneInfo.ConvertTime(date, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
        }

        return DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
    }

    public static DateTime Read(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) { return DateTime.MinValue; }
        CultureInfo culture = CultureInfo.GetCultureInfo("tr-TR");
        JToken token = JToken.Parse(value.GetRawText());
        // Scalar tokens are formatted with tr-TR culture, while objects and arrays fall back to
        // their JSON text.
        string text = token is JValue jValue ? Convert.ToString(jValue.Value, culture) ?? "" : token.ToString();
        return DateTime.TryParse(text, culture, DateTimeStyles.None, out DateTime date) ? date : DateTime.MinValue;
    }
}
