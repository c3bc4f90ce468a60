namespace Allevik.Platform.Application;

public static class DalberaRules
{
    /// <summary>
    /// A writable copy of the material's unit columns: the codes Brm1–Brm4 and their factors
    /// Brm1Carpan–Brm4Carpan, as InvoiceUnits reads them. Missing columns stay null.
    /// </summary>
    public static Dictionary<string, object?> MaterialUnits(IReadOnlyDictionary<string, object?> material)
    {
        var units = new Dictionary<string, object?>();
        for (var index = 1; index <= 4; index++)
        {
            units["Brm" + index] = material.GetValueOrDefault("Brm" + index);
            units["Brm" + index + "Carpan"] = material.GetValueOrDefault("Brm" + index + "Carpan");
        }
        return units;
    }
}
