namespace Allevik.Platform.Server;

/// <summary>The first company a setup creates: its code, year, name, title and tax identity.</summary>
internal sealed record FirstCompanyDefinition(string Code, int Year, string Name, string? Title, string? TaxNumber, string? TaxOffice);
