/*
 * Holds an ERP user's id, names, admin flag, group and optional defaults.
 */
using System.Security.Claims;

namespace Allevik.Platform.Server;

internal sealed record ErpIdentity(int Id, string UserName, string DisplayName, bool Admin, int? GroupId,
    string? DefaultCompanyCode = null, string? DefaultDepartmentCode = null);
