/*
 * Record of connection parameters to save, where the last three members are optional.
 */
namespace Allevik.Platform.Server;
internal sealed record DalberaParameterSave(string Version, string Address, string User, string Project, string Prefix,
string Depot, string Pos, string Salesperson, string Cash, string? Password = null, bool ClearPassword = false, int CopyLegacyId = 0)
{
    /// <summary>
    /// Returns a fixed label in place of the generated member listing, which keeps Password out of
    /// the text.
    /// </summary>
    public override string ToString() => "Dalbera bağlantı değişikliği";
}
