/*
 * Immutable records holding a user's accounting preferences, each tagged with a scope string.
 */
namespace Allevik.Platform.Server;

internal sealed record AccountingVoucherTypePreference(int Type, string Scope);

internal sealed record AccountingCodeOrderPreference(bool SortByCode, string Scope);

internal sealed record IncomingInvoicePeriodPreference(int Year, int Month, string Scope);
