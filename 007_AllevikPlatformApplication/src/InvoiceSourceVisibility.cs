namespace Allevik.Platform.Application;

/// <summary>
/// The visibility chosen for a document: hidden, normal, or null for the company's shared scope.
/// </summary>
public sealed record InvoiceSourceVisibility(bool? Hidden);
