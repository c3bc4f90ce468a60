namespace Allevik.Platform.Server;

/// <summary>
/// POST /api/auth/login: the local access key.
/// </summary>
internal sealed record PlatformLogin(string? AccessKey);

/// <summary>
/// POST /api/auth/erp-login. CompanyId 0 signs in without choosing a company.
/// </summary>
internal sealed record ErpLogin(string? UserName, string? Password, int CompanyId, string? Language);

/// <summary>
/// POST /api/auth/company.
/// </summary>
internal sealed record CompanySelection(int CompanyId);

/// <summary>
/// POST /api/installation/update and /complete: an ERP admin's name and password; complete also
/// names the first company.
/// </summary>
internal sealed record FirstInstallInput(string? UserName, string? Password, FirstCompanyDefinition? Company = null)
{
    public override string ToString() => "Web App first install request (credentials hidden)";
}
