/*
 * Loads a JSON catalog of material movement columns and restricted field names once, when the
 * object is built, and serves column lists from it. Callers can leave out price-sensitive columns,
 * and the list always retitles the salesperson columns and can force the balance column hidden.
 */
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed class MaterialMovementCatalog
{
    public MaterialMovementCatalog(IWebHostEnvironment environment)
    {
        // The catalog is read from the Configuration folder under the content root, so a missing
        // or unreadable file makes construction fail.
        var text = File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "material-movement-catalog.json"));
        // Field names match case-insensitively, and a JSON null deserializes to null, which is
        // turned into an exception.
        Data = JsonSerializer.Deserialize<MaterialMovementData>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Malzeme hareket kaynak kataloğu eksik.");
    }

    internal MaterialMovementData Data { get; }
    /// <summary>
    /// With hidePrices true, every field that Sensitive flags is dropped. With all true, the Bakiye
    /// column is returned with DefaultVisible false, while other columns keep their catalog value.
    /// </summary>
    internal MaterialColumn[] Columns(bool hidePrices, bool all = false)
    {
        return Data.Columns
            .Where(c => !hidePrices || !Sensitive(c.Field))
            .Select(c => c with
            {
                Title = c.Field switch
                {
                    "PKodu" => "Satış Tems(Plasiyer) Kodu",
                    "PAdi" => "Satış Tems(Plasiyer) Adı",
                    "PlasiyerId" => "Satış Tems(Plasiyer)",
                    _ => c.Title
                },
                DefaultVisible = (!all || c.Field != "Bakiye") && c.DefaultVisible
            })
            .ToArray();
    }

    internal bool Sensitive(string field)
    {
        // The catalog's restricted list is compared ignoring case, but the two fixed field names
        // below must match exactly.
        var restricted = Data.Restricted.Contains(field, StringComparer.OrdinalIgnoreCase);
        return restricted || field is "Isk7" or "EkKdv";
    }
}

internal sealed record MaterialMovementRequest(
    int MaterialId,
    int Page = 1,
    int PageSize = 50,
    string Sort = "Tarih",
    bool Descending = false,
    string? Search = null,
    string? Filters = null,
    string? Warehouse = null,
    string Visibility = "all",
    DateOnly? From = null,
    DateOnly? To = null,
    int CustomerId = 0);
