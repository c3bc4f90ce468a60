/*
 * Bundles paging, sorting, search, date-range and filter options for an order query into one
 * immutable record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;

/// <summary>
/// Every parameter is optional: by default it asks for page 1 of 50 rows, sorted ascending by
/// "Tarih", with source "all" and merged rows hidden.
/// </summary>
internal sealed record OrderRequest(
    int Page = 1,
    int PageSize = 50,
    string Sort = "Tarih",
    bool Descending = false,
    string? Search = null,
    string? Filters = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string Source = "all",
    bool HideMerged = true,
    bool PendingConversion = false,
    bool CommercialInvoice = false);
