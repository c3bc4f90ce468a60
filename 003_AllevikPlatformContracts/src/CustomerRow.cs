/*
 * Holds one customer list row. Code and Name are positional and every other member is init-only.
 * Unset text members read as "" instead of null, and Active is the only nullable flag.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Contracts;

/// <summary>
/// One customer card of the list; Extra carries the extra grid columns by field name.
/// </summary>
public sealed record CustomerRow(string Code, string Name)
{
    public int Id { get; init; }
    public short Type { get; init; }
    public bool? Active { get; init; }
    public string Usage { get; init; } = "";
    public string Sector { get; init; } = "";
    public string City { get; init; } = "";
    public string District { get; init; } = "";
    public string Alias { get; init; } = "";
    public string TaxId { get; init; } = "";
    public string TaxNumber { get; init; } = "";
    public string TaxOffice { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address { get; init; } = "";
    public decimal Balance { get; init; }
    public decimal CurrencyBalance { get; init; }
    public string CurrencyCode { get; init; } = "";
    public string Blocked { get; init; } = "";
    /// <summary>
    /// Each row gets its own empty dictionary unless one is supplied.
    /// </summary>
    public Dictionary<string, object?> Extra { get; init; } = new();
}
