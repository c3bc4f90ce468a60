using System.Reflection;

namespace Allevik.Platform.Server;

/// <summary>
/// The ERP's own password key (Kullanicilar.ParolaKey), made by the crypto engine of the ERP's
/// library (Erp:LegacyLibraryPath, by default Configuration/ElectronicBridge/Kutuphanem.dll), so
/// a user keeps the password the desktop ERP knows. A missing library surfaces as the load error,
/// which the sign-in route reports as an unavailable password component.
/// </summary>
internal sealed class LegacyPasswordVerifier(IConfiguration configuration)
{
    string Library => configuration["Erp:LegacyLibraryPath"]
        ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");

    /// <summary>
    /// The key is made from the login name and the password together, so renaming a user needs
    /// the password again.
    /// </summary>
    internal string Encode(string login, string password)
    {
        var type = Assembly.LoadFrom(Library).GetType("Kutuphanem._CryptoEngine", true)!;
        var engine = Activator.CreateInstance(type, login)!;
        return (string)type.GetMethod("Encrypt", [typeof(string), typeof(bool)])!.Invoke(engine, [password, true])!;
    }
}
