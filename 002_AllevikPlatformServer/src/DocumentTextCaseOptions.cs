namespace Allevik.Platform.Server;

/// <summary>
/// Which document texts a company writes in Turkish upper case: numbers, descriptions and codes.
/// </summary>
internal sealed record DocumentTextCaseOptions(bool Numbers, bool Descriptions, bool Codes)
{
    /// <summary>
    /// From the company's dbo.Sirketler row; a missing or NULL flag is off.
    /// </summary>
    internal static DocumentTextCaseOptions From(IReadOnlyDictionary<string, object?> company) => new(
        company.GetValueOrDefault("BelgeNumaralariBuyukHarf") is true,
        company.GetValueOrDefault("AciklamalarBuyukHarf") is true,
        company.GetValueOrDefault("KodlarBuyukHarf") is true);
}
