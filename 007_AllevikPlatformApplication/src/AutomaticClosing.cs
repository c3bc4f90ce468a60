/*
 * Option records with defaults: flags for an automatic special closing run, and a grid's sort
 * column, direction, search text and filters.
 */
namespace Allevik.Platform.Application;

public sealed record AutomaticSpecialClosingOptions(bool Related=false,
    bool SeparateHidden=false,bool ResetBefore=false,
    bool SeparateProject=false,bool SeparateSalesperson=false,
    bool ByDue=false);

public sealed record AutomaticClosingGridView(string? Sort=null,
    bool Descending=false,string? Search=null,string? Filters=null);
