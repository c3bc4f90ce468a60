using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// A card (BranchId 0) or branch location on the customer map; Version is the row version for a
/// location save.
/// </summary>
public sealed record CustomerMapPoint(int CustomerId, int BranchId, string Code, string Name, string Address, string City, string District,
    decimal? Latitude, decimal? Longitude, int Type, bool Active, string Version);

/// <summary>
/// A customer card with its branches.
/// </summary>
public sealed record CustomerMapRow(CustomerMapPoint Card, IReadOnlyList<CustomerMapPoint> Branches);

public static class CustomerMapRules
{
    /// <summary>
    /// Groups the branches under their cards in the order given. A search (Turkish culture, case
    /// insensitive, on code, name, city and district) keeps a card when it or any of its branches
    /// matches, and then every branch of it.
    /// </summary>
    public static CustomerMapRow[] Tree(IEnumerable<CustomerMapPoint> points, string? search)
    {
        var list = points.ToList(); var text = search?.Trim() ?? "";
        var culture = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
        bool Match(CustomerMapPoint p) => text.Length == 0 || new[] { p.Code, p.Name, p.City, p.District }.Any(v => culture.IndexOf(v ?? "", text, CompareOptions.IgnoreCase) >= 0);
        var branches = list.Where(p => p.BranchId > 0).ToLookup(p => p.CustomerId);
        return list.Where(p => p.BranchId == 0).Select(c => new CustomerMapRow(c, branches[c.CustomerId].ToArray()))
            .Where(r => Match(r.Card) || r.Branches.Any(Match)).ToArray();
    }
    /// <summary>
    /// Both coordinates are given or both cleared, within -90..90 and -180..180.
    /// </summary>
    public static void Coordinates(decimal? latitude, decimal? longitude)
    {
        if (latitude is null != longitude is null || latitude is < -90 or > 90 || longitude is < -180 or > 180)
            throw new CardRuleException("Konum enlem ve boylamı geçersiz.", 400);
    }
}
