/*
 * Immutable parameter records: date-range and flag filters, year/month and id/version pairs, an id
 * array and a taxpayer check with defaulted options. One record groups four candidate arrays and
 * exposes each as its aliases with duplicates removed.
 */
namespace Allevik.Platform.Server;

internal sealed record ETransformationQuery(DateOnly? From = null, DateOnly? To = null, bool Errors = false);

internal sealed record LedgerCreate(int Year, int Month);

internal sealed record LedgerGenerate(int Id, string Version, bool CheckComment = true);

internal sealed record ResponseStatusInput(int[] Ids);

internal sealed record TaxpayerLabelSet(Allevik.Platform.Application.TaxpayerLabelRules.Candidate[] PkRows, Allevik.Platform.Application.TaxpayerLabelRules.Candidate[] GbRows, Allevik.Platform.Application.TaxpayerLabelRules.Candidate[] DpkRows, Allevik.Platform.Application.TaxpayerLabelRules.Candidate[] DgbRows)
{
	/// <summary>
	/// Each access builds a new array, so aliases ["a","b","a"] yield two entries.
	/// </summary>
	internal string[] Pk => [.. PkRows.Select(c => c.Alias).Distinct()];
	internal string[] Gb => [.. GbRows.Select(c => c.Alias).Distinct()];
	internal string[] Dpk => [.. DpkRows.Select(c => c.Alias).Distinct()];
	internal string[] Dgb => [.. DgbRows.Select(c => c.Alias).Distinct()];
}

/// <summary>
/// With no arguments, a check runs in smart mode without matched-only filtering, dispatch or error
/// output, and for no specific customer.
/// </summary>
internal sealed record TaxpayerCheck(bool Smart = true, bool OnlyMatched = false, bool Dispatch = false, bool ShowErrors = false, int? CustomerId = null);
