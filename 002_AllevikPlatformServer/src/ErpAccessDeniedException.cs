namespace Allevik.Platform.Server;

/// <summary>
/// The signed-in ERP user may not see or change what was asked. Endpoints answer 403.
/// </summary>
internal sealed class ErpAccessDeniedException : Exception
{
    public ErpAccessDeniedException() : base("ERP yetkisi bulunmuyor.") { }
}

/// <summary>
/// No company is selected in the session yet. Endpoints answer 409.
/// </summary>
internal sealed class CompanySelectionRequiredException : Exception
{
    public CompanySelectionRequiredException() : base("Önce şirket seçin.") { }
}
