/*
 * Forwards invoice visibility defaults and resolution to DocumentVisibilityRules, passing every
 * argument through unchanged and in the same order.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// Thin facade over the shared <see cref="DocumentVisibilityRules"/> for invoices.
/// </summary>
public static class InvoiceVisibilityRules
{
    public static bool? Default(
        bool canHidden,
        bool triState,
        bool hiddenDefault)
    {
        return DocumentVisibilityRules.Default(canHidden, triState, hiddenDefault);
    }

    /// <summary>
    /// The invoice-specific selection type goes straight to the shared rules, so invoices get no
    /// visibility handling of their own.
    /// </summary>
    public static bool? Resolve(
        InvoiceSourceVisibility selection,
        bool? current,
        bool canHidden,
        bool triState)
    {
        return DocumentVisibilityRules.Resolve(selection, current, canHidden, triState);
    }
}
