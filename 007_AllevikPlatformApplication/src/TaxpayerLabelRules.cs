using System.Globalization;

namespace Allevik.Platform.Application;

public static class TaxpayerLabelRules
{
    /// <summary>
    /// One e-invoice label (alias) of a taxpayer with the time the label was created, when known.
    /// </summary>
    public sealed record Candidate(string Alias, DateTime? Created);

    /// <summary>
    /// GİB list times come as ISO 8601 text; empty or unreadable text gives null.
    /// </summary>
    public static DateTime? ParseTime(string? value) =>
        DateTime.TryParse(value?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time : null;
}
