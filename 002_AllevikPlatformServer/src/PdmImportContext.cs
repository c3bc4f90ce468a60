/*
 * Holds the calling user's company, identity and access for an import.
 */
namespace Allevik.Platform.Server;

internal sealed record PdmImportContext(
    string Company,
    int CompanyId,
    int UserId,
    string LoginName,
    string UserName,
    string Department,
    CustomerAccess Access)
{
    /// <summary>
    /// User 3 in company 9 "North" gives "3:9:North:5-5-7".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}:{Company}:5-5-7";
}
