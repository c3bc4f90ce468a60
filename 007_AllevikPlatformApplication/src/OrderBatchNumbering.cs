using System.Globalization;

namespace Allevik.Platform.Application;

/// <summary>
/// Numbering of a batch conversion with "batch-prefix" documents: the prefix and the digits of the
/// running number after it.
/// </summary>
public sealed record OrderBatchNumberingOptions(string Prefix, int Digits);

/// <summary>
/// The running numbers of a batch: the numbers already used with the prefix (existing) fix the
/// last value; Next gives the following one, padded to Digits. A start candidate (from the item
/// before) is used when it lies past every existing number.
/// </summary>
public sealed class OrderBatchNumbering
{
    readonly OrderBatchNumberingOptions options;

    public OrderBatchNumbering(OrderBatchNumberingOptions options, IEnumerable<string> existing, long? start = null)
    {
        if (options is null || options.Prefix is null || options.Prefix.Length > 16 || options.Prefix.Any(char.IsWhiteSpace) ||
            options.Digits is < 1 or > 12)
            throw new ArgumentException("Özel numaralandırma öneki veya hane sayısı geçersiz.");
        this.options = options;
        // Only numbers of exactly prefix + Digits digits count: with prefix "A" and 4 digits,
        // "A0041" counts as 41, "A41" and "B0041" do not.
        var used = existing.Where(n => n != null && n.Length == options.Prefix.Length + options.Digits &&
                n.StartsWith(options.Prefix, StringComparison.Ordinal) && n[options.Prefix.Length..].All(char.IsAsciiDigit))
            .Select(n => long.Parse(n[options.Prefix.Length..], CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        LastValue = Math.Max(used, (start ?? 1) - 1);
    }

    /// <summary>The last number given (or found used).</summary>
    public long LastValue { get; private set; }

    public string Next()
    {
        var value = LastValue + 1;
        var text = value.ToString(CultureInfo.InvariantCulture).PadLeft(options.Digits, '0');
        if (text.Length > options.Digits) throw new CardRuleException("Özel numaralandırmanın hane sayısı doldu.");
        LastValue = value;
        return options.Prefix + text;
    }
}
