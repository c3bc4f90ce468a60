using System;

namespace Allevik.Platform.Application;

/// <summary>
/// A system report run: its program code (e.g. "2-3-14"), the date range, the customer and
/// salesperson codes it is narrowed to, an optional group and search, whether details print, and
/// the user/company scope the screen was opened under.
/// </summary>
public sealed record ServiceReportRequest(string Code, DateOnly From, DateOnly To, string[] Customers, string[] Salespeople,
    string? Group = null, string? Search = null, bool Detailed = false, string? Scope = null);
