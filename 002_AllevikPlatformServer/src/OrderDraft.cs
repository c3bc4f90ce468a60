using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// An order being edited: Kind is "sales" or "purchases", OrderId 0 for a new order. Prices include
/// VAT when VatIncluded; a line without its own currency takes Currency.
/// </summary>
internal sealed record OrderDraft(string Kind, int OrderId, OrderLineInput[] Lines, InvoiceCurrency? Currency = null,
    bool VatIncluded = false);

/// <summary>
/// A command on the draft: "prices", "conditions" and "vat" reread the cards for CustomerId on
/// Date once Confirmed; other actions go to the command rules.
/// </summary>
internal sealed record OrderCommandInput(string Action, OrderDraft Draft, bool Confirmed = false, int CustomerId = 0,
    DateTime Date = default);
