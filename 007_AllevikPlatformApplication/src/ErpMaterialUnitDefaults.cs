/*
 * Builds default unit fields keyed Brm1 to Brm4. The first unit takes the given name, or an empty
 * string when blank, with mainWeight as both net and gross weight and zero volume. Units 2–4 are
 * empty with a multiplier of 1 and zero weights and volume.
 */
namespace Allevik.Platform.Application
{
    public static class ErpMaterialUnitDefaults
    {
        public static Dictionary<string, object> Values(string mainUnit, decimal mainWeight = 0)
        {
            var result = new Dictionary<string, object> { ["Brm1"] = string.IsNullOrWhiteSpace(mainUnit) ? string.Empty : mainUnit, ["Brm1NetKg"] = mainWeight, ["Brm1BrutKg"] = mainWeight, ["Brm1Hacim"] = 0m };
            for (int i = 2; i <= 4; i++)
            {
                result["Brm" + i] = string.Empty;
                result["Brm" + i + "Carpan"] = 1m;
                result["Brm" + i + "NetKg"] = result["Brm" + i + "BrutKg"] = result["Brm" + i + "Hacim"] = 0m;
            }
            return result;
        }
    }
}
