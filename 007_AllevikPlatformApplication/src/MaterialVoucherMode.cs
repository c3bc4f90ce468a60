/*
 * Title and stock direction (+1 in, −1 out) of a voucher type, as MaterialVoucherRules.Mode builds
 * them.
 */
namespace Allevik.Platform.Application;

public sealed record MaterialVoucherMode(int Type, string Title, int Direction, bool Transfer = false);
