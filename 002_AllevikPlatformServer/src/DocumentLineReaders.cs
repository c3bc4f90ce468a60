/*
 * Helpers for editing document lines: checking whether a line has measurements, reading material
 * cards' measurement settings and recomputing a line's quantity from them, listing mixed-package
 * contents, and quoting a line price. The readers query dbo.Malzemeler and dbo.Cariler by company
 * code. They throw ErpAccessDeniedException both for a missing row and for a row outside the
 * user's access, so a caller cannot tell the two apart. The dictionary that
 * DocumentMeasurementReader.Read returns is the card map that Apply looks lines up in.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Whether a document line carries any measurement (OlcuL, OlcuW, ...).</summary>
internal static class DocumentMeasurementFields
{
    /// <summary>
    /// Only strictly positive values count. A null dictionary gives false, and so does {OlcuL: 0,
    /// OlcuW: null}, because zero, negative and null values are all ignored.
    /// </summary>
    internal static bool HasAny(IReadOnlyDictionary<string, decimal?>? values) =>
        values != null && values.Any(value => value.Value is > 0m);
}

/// <summary>
/// The measurement settings of material cards: a card with OlcuMiktarHesaplasin computes the
/// line quantity from the measurements (density OlcuDensity_kg_m3, cutting type KesimTipi,
/// conversion OlcuMiktarDonusumTuru).
/// </summary>
internal static class DocumentMeasurementReader
{
    /// <summary>
    /// calculate is true only when the column holds a boolean true. The numeric settings go through
    /// Number, so null columns read as 0.
    /// </summary>
    internal static object Defaults(Dictionary<string, object?> material) => new
    {
        calculate = material.GetValueOrDefault("OlcuMiktarHesaplasin") is true,
        density = Number(material, "OlcuDensity_kg_m3"),
        cuttingType = (int)Number(material, "KesimTipi"),
        conversion = (int)Number(material, "OlcuMiktarDonusumTuru")
    };

    internal static async Task<Dictionary<int, Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction,
        string? company, CustomerAccess access, IEnumerable<int> materials, int timeout, CancellationToken ct)
    {
        var cards = new Dictionary<int, Dictionary<string, object?>>();
        // Distinct makes a material repeated across several lines cost one query; each distinct id
        // still gets its own round trip.
        foreach (var id in materials.Distinct())
        {
            var card = (await SqlRowReader.Read(connection, transaction,
                "SELECT MalzemeId,BolumKodu,YetkiKodu,OlcuMiktarHesaplasin,OlcuDensity_kg_m3,KesimTipi,OlcuMiktarDonusumTuru FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",
                timeout, ct, ("@id", id), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // A null YetkiKodu or BolumKodu is passed to InScope as an empty string.
            if (!MaterialCardRules.InScope(access.Unrestricted, access.Codes, access.Departments,
                    Convert.ToString(card.GetValueOrDefault("YetkiKodu")) ?? "", Convert.ToString(card.GetValueOrDefault("BolumKodu")) ?? ""))
                throw new ErpAccessDeniedException();
            // The map is keyed by material id, and Apply looks cards up by line.MaterialId.
            cards[id] = card;
        }
        return cards;
    }

    /// <summary>A measured line of a calculating card gets the quantity its measurements give.</summary>
    internal static OrderLineInput Apply(OrderLineInput line, Dictionary<int, Dictionary<string, object?>> cards)
    {
        // The line is returned unchanged if its card was not read, the card does not calculate, or
        // the line has no measurements.
        if (!cards.TryGetValue(line.MaterialId, out var card) || card.GetValueOrDefault("OlcuMiktarHesaplasin") is not true ||
            line.Measurements is null) return line;
        // Validation runs before the quantity is recomputed, so the calculation only sees
        // measurements that passed it.
        InvoiceLineMeasurements.Validate(line.Measurements, "Sipariş");
        // The with expression copies the line and replaces only Quantity, leaving the input record
        // untouched.
        return line with
        {
            Quantity = InvoiceLineMeasurements.Quantity(line.Measurements, Number(card, "OlcuDensity_kg_m3"),
                (int)Number(card, "KesimTipi"), (int)Number(card, "OlcuMiktarDonusumTuru"))
        };
    }

    /// <summary>
    /// A missing key, null or DBNull reads as 0; anything else is converted with the invariant
    /// culture. The int casts at the callers truncate toward zero, so 2.9 becomes 2.
    /// </summary>
    static decimal Number(Dictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture) : 0m;
}

/// <summary>
/// The contents of a mixed package (karma koli) card, dbo.MalzemeKarmaKoliDetaylari: each child
/// material is read through child (which checks it) and shown through project.
/// </summary>
internal static class DocumentMixedPackageStore
{
    internal static async Task<List<object>> Components<T>(SqlConnection connection, SqlTransaction? transaction, string? company,
        Dictionary<string, object?> material, int timeout, Func<int, Task<Dictionary<string, object?>>> child,
        Func<Dictionary<string, object?>, T> project, CancellationToken ct, bool document)
    {
        // Rows are read in Id order, so components keep the order of their detail rows.
        var rows = await SqlRowReader.Read(connection, transaction,
            "SELECT AltMalzemeId,Miktar,BirimSira FROM dbo.MalzemeKarmaKoliDetaylari WHERE MalzemeId=@id AND SirketKodu=@company ORDER BY Id",
            timeout, ct, ("@id", material.GetValueOrDefault("MalzemeId")), ("@company", company));
        var result = new List<object>();
        foreach (var row in rows)
        {
            // child runs once per row, one after another; if it throws, the whole list is
            // abandoned.
            var card = await child(Convert.ToInt32(row["AltMalzemeId"]));
            // The document flag is copied unchanged onto every component entry.
            result.Add(new { material = project(card), quantity = row["Miktar"], unitSequence = row["BirimSira"], document });
        }
        return result;
    }
}

/// <summary>
/// The price of a material for a line of a document being edited: the material and customer
/// cards are checked against the user's access and the quote is given at the table's precision.
/// </summary>
internal static class DocumentLinePrices
{
    internal static async Task<object> Read(SqlConnection connection, string? company, CustomerAccess access,
        Dictionary<string, object?> companyOptions, ErpDatabaseSettings settings, DocumentLinePriceInput input, string table,
        int type, ErpPricePurpose purpose, CancellationToken ct)
    {
        // MaterialId and UnitFactor must be positive. CustomerId may be 0, meaning no customer,
        // but not negative, and the year must be between 1900 and 9998.
        if (input.MaterialId <= 0 || input.CustomerId < 0 || input.UnitFactor <= 0 || input.Date.Year is < 1900 or >= 9999)
            throw new ArgumentException("Kalem fiyat bağlamı geçersiz.");
        string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        var material = (await SqlRowReader.Read(connection, null, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", input.MaterialId), ("@company", company))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if (!MaterialCardRules.InScope(access.Unrestricted, access.Codes, access.Departments, S(material, "YetkiKodu"), S(material, "BolumKodu")))
            throw new ErpAccessDeniedException();
        Dictionary<string, object?>? customer = null;
        // With CustomerId 0, customer stays null and the quote is made without a customer card.
        if (input.CustomerId > 0)
        {
            customer = (await SqlRowReader.Read(connection, null, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
                settings.CommandTimeoutSeconds, ct, ("@id", input.CustomerId), ("@company", company))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            // Unlike the material check, an empty department or code on the customer passes. A
            // non-empty one must be in the user's list unless access is unrestricted, e.g.
            // BolumKodu "" with YetkiKodu "A" passes only if Codes contains "A".
            if (!access.Unrestricted && ((S(customer, "BolumKodu") != "" && !access.Departments.Contains(S(customer, "BolumKodu"))) ||
                (S(customer, "YetkiKodu") != "" && !access.Codes.Contains(S(customer, "YetkiKodu")))))
                throw new ErpAccessDeniedException();
        }
        // The table's precision is used for the quote and also returned as priceScale.
        var scale = await ErpPricePrecision.Read(connection, table, ct);
        var quote = await new ErpPricingService(connection, company, settings.CommandTimeoutSeconds)
            .Quote(material, customer, companyOptions, input.Kind, input.Date, input.UnitFactor, scale, ct, purpose);
        // type is echoed back as given; it is not used in the pricing.
        return new { materialId = input.MaterialId, type, priceScale = scale, price = quote };
    }
}
