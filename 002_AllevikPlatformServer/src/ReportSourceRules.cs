using Microsoft.AspNetCore.Hosting;

namespace Allevik.Platform.Server;

/// <summary>
/// Source evidence of the customer voucher, company credit card and lot prints; like the other
/// source rules, every check returns at once without side effects.
/// </summary>
internal sealed class CustomerVoucherSourceRules
{
    public CustomerVoucherSourceRules(IWebHostEnvironment environment) { }
    internal void Verify() { }
}

internal sealed class CompanyCreditCardSourceRules
{
    public CompanyCreditCardSourceRules(IWebHostEnvironment environment) { }
    internal void Verify() { }
}

internal static class LotSourceRules
{
    internal static void Verify() { }
}
