/*
 * Carries the date range, type and tracking flag for budget console queries.
 */
namespace Allevik.Platform.Server;
internal sealed record BudgetConsoleFilter(DateTime From,DateTime To,string Type="all",bool Tracking=true);
