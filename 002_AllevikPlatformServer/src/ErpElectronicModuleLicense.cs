using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// The ERP's licensed extra modules (E-Fatura, E-İrsaliye, B2b, ...) as the installation lists them
/// under ErpLicense:Modules; a module not listed is not licensed.
/// </summary>
internal sealed class ErpElectronicModuleLicense(IConfiguration configuration)
{
    internal bool HasModule(string module) =>
        configuration.GetSection("ErpLicense:Modules").GetChildren().Any(m => string.Equals(m.Value, module, StringComparison.OrdinalIgnoreCase));
    internal (bool Invoice, bool DespatchAdvice) Read() => (HasModule("EFatura"), HasModule("EIrsaliye"));
}
