using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The order a conversion starts from: Target is "invoice" or a dispatch, Version the order read
/// by the client; a positive LoadingOrderId converts through a loading order.
/// </summary>
internal sealed record OrderConversionReference(int Id, string Version, string Target, int LoadingOrderId = 0, bool LoadingHidden = false, bool SkipInactive = false);

/// <summary>
/// An order converted into the drafted invoice or dispatch Document, dated DispatchDate.
/// </summary>
internal sealed record OrderConversionInput(InvoiceEditInput Document, OrderConversionReference Source, DateTime DispatchDate);
