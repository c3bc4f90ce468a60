using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// The optional columns of the customer list: the card's region codes, and its balances by
/// currency and by document visibility, which come from the movements.
/// </summary>
internal static class CustomerExtraColumns
{
    internal static readonly IReadOnlyList<ScreenColumn> All =
    [
        new("erpBolgeKodu", "Bölge", 100, "BolgeKodu", Filterable: true, Sortable: true, DefaultVisible: false),
        new("erpAltBolgeKodu", "Alt Bölge", 100, "AltBolgeKodu", Filterable: true, Sortable: true, DefaultVisible: false),
        new("balanceUsd", "Bakiye USD", 120, "movement:usd", "number", Sortable: true, DefaultVisible: false),
        new("balanceEur", "Bakiye EUR", 120, "movement:eur", "number", Sortable: true, DefaultVisible: false),
        new("balanceGbp", "Bakiye GBP", 120, "movement:gbp", "number", Sortable: true, DefaultVisible: false),
        new("balanceLocal", "Bakiye TL", 120, "movement:local", "number", Sortable: true, DefaultVisible: false),
        new("balanceHidden", "Gizli Bakiye", 120, "movement:hidden", "number", Sortable: true, DefaultVisible: false),
        new("balanceNormal", "Normal Bakiye", 120, "movement:normal", "number", Sortable: true, DefaultVisible: false)
    ];
}

/// <summary>
/// How the list's query fills the extra columns.
/// </summary>
internal static class CustomerExtraSql
{
    /// <summary>
    /// Movement columns by source: the sum of the aggregated movements they are read from.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Movement = new Dictionary<string, string>
    {
        ["movement:usd"] = "usd", ["movement:eur"] = "eur", ["movement:gbp"] = "gbp",
        ["movement:local"] = "local", ["movement:hidden"] = "hidden", ["movement:normal"] = "normal"
    };

    /// <summary>
    /// A card column as text, or a typed NULL when this company's dbo.Cariler has no such column.
    /// </summary>
    internal static string Expression(ScreenColumn column, IReadOnlyDictionary<string, HashSet<string>> schema) =>
        schema.GetValueOrDefault("Cariler")?.Contains(column.SourceField) == true
            ? "CONVERT(nvarchar(200),[" + column.SourceField.Replace("]", "]]") + "])"
            : "CAST(NULL AS nvarchar(200))";
}
