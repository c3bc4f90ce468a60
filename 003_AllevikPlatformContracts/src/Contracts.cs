/*
 * Immutable records that carry a paged customer listing with optional totals, per-currency
 * balances and parent/child groupings, plus column settings for a screen.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Contracts;

public sealed record CurrencyTotal(string Currency, decimal Balance);
public sealed record CustomerTotals(decimal Balance, decimal Debit, decimal Credit, IReadOnlyList<CurrencyTotal> Currencies);
/// <summary>
/// Totals, UnavailableFields and Tree are null unless set, so readers must check them before use.
/// </summary>
public sealed record CustomerPage(IReadOnlyList<CustomerRow> Items, int Page, int PageSize, int Total, bool Demo, CustomerTotals? Totals = null, IReadOnlyList<string>? UnavailableFields = null, IReadOnlyList<CustomerTreeGroup>? Tree = null);
public sealed record CustomerTreeGroup(string Mode, string Parent, string Child, int Count, decimal? Balance, string? ParentName = null, string? ChildName = null);
/// <summary>
/// Unless set, a column is 120 wide, uses the "text" format, is visible and is neither filterable
/// nor sortable.
/// </summary>
public sealed record ScreenColumn(string Field, string Title, int Width = 120, string SourceField = "", string Format = "text", bool Filterable = false, bool Sortable = false, bool DefaultVisible = true);
