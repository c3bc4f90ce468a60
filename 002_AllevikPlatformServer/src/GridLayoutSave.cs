/*
 * Pairs a grid layout with its form, grid and optional scope.
 */
namespace Allevik.Platform.Server;
internal sealed record GridLayoutSave(string Form, string Grid, GridLayoutData Layout, string Scope = null);
