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
