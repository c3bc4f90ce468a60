/*
 * Value-equal record for one priced line; Net and VatAmount are stored as passed, never computed
 * here.
 */
using System;

namespace Allevik.Platform.Application;

public sealed record NextrackLine(
    string Code,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    decimal Discount,
    decimal Net,
    decimal VatAmount,
    decimal? SourcePrice = null,
    decimal DiscountRate = 0,
    DateTime? Created = null
);
