/*
 * Builds the column values an approval or settlement command writes: the flag, an actor stamp
 * ending in " · Web App" (prefixed "İptal" when reversing) and the given time.
 */
namespace Allevik.Platform.Application;

public static class ConstructionManufacturingRules
{
    /// <summary>
    /// Each call returns a new dictionary; unknown actions throw.
    /// </summary>
    public static Dictionary<string, object?> Changes(string action, string actor, DateTime now) =>
        action switch
        {
            "approve" => new() { ["Onaylandi"] = true, ["Onayalayan"] = actor + " · Web App",
                ["OnayTarihi"] = now },
            "unapprove" => new() { ["Onaylandi"] = false, ["Onayalayan"] = "İptal -" + actor + " · Web App",
                ["OnayTarihi"] = now },
            "settle" => new() { ["HesapGoruldu"] = true, ["HesapGoren"] = actor + " · Web App",
                ["HesapGormeTarihi"] = now },
            "unsettle" => new() { ["HesapGoruldu"] = false, ["HesapGoren"] = "İptal-" + actor + " · Web App",
                ["HesapGormeTarihi"] = now },
            _ => throw new ArgumentException("İmalat komutu geçersiz.")
        };
}
