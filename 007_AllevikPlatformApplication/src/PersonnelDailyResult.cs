/*
 * Holds a daily calculation's summary and detail tables and its warning text.
 */
using System.Data;

namespace Allevik.Platform.Application;

public sealed record PersonnelDailyResult(DataTable Summary, DataTable Detail, string Warnings);
