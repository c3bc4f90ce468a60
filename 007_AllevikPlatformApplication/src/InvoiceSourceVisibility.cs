namespace Allevik.Platform.Application;

/// <summary>
/// The hidden state an invoice takes over from its source: true hidden, false normal, null the
/// shared scope (only where the company keeps hidden documents tri-state).
/// </summary>
public sealed record InvoiceSourceVisibility(bool? Hidden)
{
    /// <summary>
    /// A hidden batch invoicing makes the invoice hidden; otherwise it follows the order, and an
    /// order without a state counts as normal unless the company is tri-state.
    /// </summary>
    public static InvoiceSourceVisibility FromOrder(bool? orderHidden, bool triState, bool batchHidden) =>
        new(batchHidden ? true : orderHidden ?? (triState ? null : false));
}
