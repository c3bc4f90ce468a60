namespace Allevik.Platform.Application;

/// <summary>
/// Yeniden uygulanacak tevkifat: kod, pay ve payda.
/// </summary>
public sealed record InvoiceReapplyWithholding(string Code, decimal Pay, decimal Denominator);
