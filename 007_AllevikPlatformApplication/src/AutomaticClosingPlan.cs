/*
 * Immutable result of a closing build: per-row changes, links and a link-deletion flag.
 */
namespace Allevik.Platform.Application;

public sealed record AutomaticClosingPlan(
    AutomaticClosingChange[] Changes,
    AutomaticClosingLink[] Links,
    bool DeleteLinks);
