namespace Allevik.Platform.Server;

/// <summary>
/// Amounts in Turkish words through the ERP's own library (Kutuphanem.stringislem), loaded by
/// reflection from Erp:LegacyLibraryPath or Configuration/ElectronicBridge/Kutuphanem.dll under the
/// application folder. A missing assembly or type throws here, on construction.
/// </summary>
internal sealed class ErpAmountWords(IConfiguration configuration)
{
    private readonly Type words = System.Reflection.Assembly.LoadFrom(configuration["Erp:LegacyLibraryPath"]
        ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll")).GetType("Kutuphanem.stringislem", true)!;

    internal string Turkish(decimal amount) => (string)words.GetMethod("YaziyaCevirYeni", [typeof(decimal)])!.Invoke(null, [amount])!;
}
