/*
 * Records for a request conversion: scope, target, versioned rows, and optional offer links.
 */
namespace Allevik.Platform.Application;

public sealed record RequestConversionPrepare(string Scope, string Target, RequestConversionRow[] Rows,
    int[]? OfferIds = null, bool SingleOffer = false);
public sealed record RequestConversionRow(int Id, string Version, int OfferId = 0, string OfferVersion = "");
