namespace Allevik.Platform.Server;

internal sealed record WebLicensePackageOption(string Id, string Name);

/// <summary>
/// The licence packages (Paket 0..2) by name, the navigation modules each one opens, and the extra
/// modules (EkModuller ids) a licence may add.
/// </summary>
internal static class WebLicensePackageCatalog
{
    internal static readonly string[] Packages = ["Basic", "Standart", "Profesyonel"];
    static readonly string[][] Modules =
    [
        ["Cari", "Stok", "Fatura"],
        ["Cari", "Stok", "Fatura", "Kasa", "Banka", "Satış"],
        ["Cari", "Stok", "Fatura", "Kasa", "Banka", "Satış", "Muhasebe"]
    ];
    static readonly WebLicensePackageOption[] Extra = [new("uretim", "Üretim"), new("crm", "CRM")];

    internal static IReadOnlyList<string> BaseModules(int package) =>
        package is >= 0 and <= 2 ? Modules[package] : throw new ArgumentOutOfRangeException(nameof(package));

    internal static IReadOnlyList<WebLicensePackageOption> Options() => Extra;

    /// <summary>
    /// A package the centre sent must be one of the three, with only known extra modules.
    /// </summary>
    internal static void Resolve(WebSoapLicenseSettings settings)
    {
        if (settings.Paket is < 0 or > 2 || settings.EkModuller.Any(id => Extra.All(o => o.Id != id)))
            throw new InvalidDataException("Lisans merkezinden tanınmayan paket bilgisi geldi.");
    }
}
