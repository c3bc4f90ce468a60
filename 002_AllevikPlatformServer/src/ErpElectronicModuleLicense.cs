using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// The ERP's licensed extra modules (E-Fatura, E-İrsaliye, B2b, ...). Stand-in: the licence that lists
/// them comes from the licence server, which can't be had here, so no module is licensed; no setting
/// grants one.
/// </summary>
internal sealed class ErpElectronicModuleLicense(IConfiguration configuration)
{
    internal bool HasModule(string module) => false;
    internal (bool Invoice, bool DespatchAdvice) Read() => (HasModule("EFatura"), HasModule("EIrsaliye"));
}
