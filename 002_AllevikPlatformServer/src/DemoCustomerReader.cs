/*
 * Builds one page of demo customer cards by running the request's filters over
 * DemoCustomerCards.Rows() in a fixed order: search and column filters, then status, type, usage,
 * sector and code bounds, then each parsed grid filter. Tree sidebar groups are counted from that
 * filtered set before the selected tree node narrows it. The rows are then sorted, and the
 * requested page is cut from them. Text matching uses Turkish culture case-insensitive comparison,
 * except for the ordinal code bounds and the prefix and suffix grid operators.
 */
using System.Globalization;
using System.Linq;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// Serves the demo customer cards with the list, grid and tree filters applied.
/// </summary>
internal sealed class DemoCustomerReader : ICustomerReader {
    public Task<CustomerPage> ReadAsync(CustomerListRequest request, CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        // Status "allactive" keeps rows whose Active is null as well as true ones, and an unknown
        // status keeps every row. BeforeCode and AfterCode are exclusive bounds, so AfterCode
        // "C100" drops "C100" itself.
        var list = DemoCustomerCards.Rows()
            .Where(row => Contains(row.Code, request.Search) || Contains(row.Name, request.Search))
            .Where(row => Contains(row.Code, request.Code) && Contains(row.Name, request.Name) && Contains(row.City, request.City))
            .Where(row => request.Status switch {
                "active" => row.Active == true,
                "passive" => row.Active == false,
                "allactive" => row.Active != false,
                _ => true
            })
            .Where(row => CustomerListFilters.Matches(request.Type, row.Type))
            .Where(row => string.IsNullOrEmpty(request.Usage) || row.Usage == request.Usage)
            .Where(row => string.IsNullOrEmpty(request.Sector) || row.Sector == request.Sector)
            .Where(row => (string.IsNullOrEmpty(request.BeforeCode) || string.Compare(row.Code, request.BeforeCode, StringComparison.OrdinalIgnoreCase) < 0)
                          && (string.IsNullOrEmpty(request.AfterCode) || string.Compare(row.Code, request.AfterCode, StringComparison.OrdinalIgnoreCase) > 0))
            .ToArray();

        // Each grid filter narrows the result of the one before it, so all parsed filters must
        // hold for a row to stay.
        foreach (var filter in GridFilters.Parse(request.Filters)) {
            list = list.Where(row => {
                var value = ValueOf(row, filter.Field);
                // A non-null result from MatchSpecial settles the row outright and skips the text
                // comparison below.
                var decided = GridFilters.MatchSpecial(value, filter);
                if (decided is { } decision) { return decision; }
                var str = Convert.ToString(value) ?? "";
                if (filter.Operator == "empty") { return str.Length == 0; }
                if (filter.Operator == "notEmpty") { return str.Length > 0; }
                // A number field that MatchSpecial left undecided, and that isn't an empty or
                // not-empty check, never matches.
                if (GridFilters.Fields[filter.Field] == "number") { return false; }
                var tr = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);
                // An unrecognised operator rejects every row rather than ignoring the filter.
                return filter.Operator switch {
                    "eq" => tr.Compare(str, filter.Value) == 0,
                    "neq" => tr.Compare(str, filter.Value) != 0,
                    "contains" => Contains(str, filter.Value),
                    "startsWith" => str.StartsWith(filter.Value, StringComparison.OrdinalIgnoreCase),
                    "endsWith" => str.EndsWith(filter.Value, StringComparison.OrdinalIgnoreCase),
                    _ => false
                };
            }).ToArray();
        }

        // Tree sidebar groups from the filtered set.
        var groups = list.GroupBy(r => (r.Usage, r.Sector)).Select(g => new CustomerTreeGroup("usage", g.Key.Usage, g.Key.Sector, g.Count(), g.Sum(r => r.Balance)))
            .Concat(list.GroupBy(r => (region: ExtraOf(r,"erpBolgeKodu"), sub: ExtraOf(r, "erpAltBolgeKodu"))).Select(g => new CustomerTreeGroup("region", g.Key.region, g.Key.sub, g.Count(), g.Sum(r => r.Balance)))).ToArray();

        // The groups above are taken before this step, so sidebar counts reflect every other
        // filter but not the chosen node. Any TreeMode other than "usage" selects by the region
        // and sub-region extras.
        list = list.Where(row => request.TreeParent == null || (request.TreeMode == "usage" ? row.Usage : ExtraOf(row, "erpBolgeKodu")) == request.TreeParent)
            .Where(row => request.TreeChild == null || (request.TreeMode == "usage" ? row.Sector : ExtraOf(row, "erpAltBolgeKodu")) == request.TreeChild).ToArray();

        // Missing or null sort values become an empty string, so those rows sort first in
        // ascending order.
        string SortKey(CustomerRow row) => Convert.ToString(ValueOf(row, request.Sort)) ?? "";
        // ThenBy Id breaks ties, which keeps page contents stable between requests.
        var sorted = request.Descending ? list.OrderByDescending(SortKey, StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true)).ThenBy(r => r.Id).ToArray()
                                        : list.OrderBy(SortKey, StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true)).ThenBy(r => r.Id).ToArray();
        // Total counts every sorted row, not just the page, so the client can work out how many
        // pages there are.
        return Task.FromResult(new CustomerPage(sorted.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).ToArray(),
            Page: request.Page, PageSize: request.PageSize, Total: sorted.Length, Demo: true, Tree: groups));
    }

    /// <summary>
    /// A null or blank term matches everything, and the term is trimmed before the search.
    /// </summary>
    internal static bool Contains(string value, string term) =>
        string.IsNullOrWhiteSpace(term) || CultureInfo.GetCultureInfo("tr-TR").CompareInfo.IndexOf(value, term.Trim(), CompareOptions.IgnoreCase) >= 0;

    /// <summary>
    /// Field must be non-empty. Its first letter is uppercased to find the property; any other name
    /// is read from the extra columns, and an unknown one yields null.
    /// </summary>
    internal static object? ValueOf(CustomerRow row, string field) =>
        typeof(CustomerRow).GetProperty(char.ToUpperInvariant(field[0]) + field[1..]) is { } property ? property.GetValue(row) : row.Extra.GetValueOrDefault(field);

    /// <summary>
    /// A missing extra column yields an empty string, so such rows group and compare under the
    /// empty key.
    /// </summary>
    internal static string ExtraOf(CustomerRow row, string field) => Convert.ToString(row.Extra.GetValueOrDefault(field)) ?? "";
}
