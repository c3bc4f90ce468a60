using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The order analyses' row scope as SQL text over orders "b" (dbo.Siparisler). Values are written
/// as escaped N'' literals, because the fragments go into statements built by the caller.
/// </summary>
internal sealed class OrderAnalysisStore(SqlConnection connection, string company, int timeout, CustomerAccess access, int userId, bool ownOnly, bool hideUnapproved)
{
    static string List(IEnumerable<string> values) => string.Join(',', values.Select(v => "N'" + v.Replace("'", "''") + "'"));

    /// <summary>
    /// Departments and authority codes of the order and its customer, hidden customer types, the
    /// company's own-records-only flag and the unapproved mobile orders flag.
    /// </summary>
    internal string OrderScope()
    {
        var parts = new List<string>();
        if (!access.Unrestricted)
        {
            parts.Add(ControlDepartments("b"));
            var codes = List(access.Codes);
            parts.Add("(b.YetkiKodu IS NULL OR b.YetkiKodu=N''" + (codes.Length > 0 ? " OR b.YetkiKodu IN(" + codes + ")" : "") + ")");
            parts.Add("NOT EXISTS(SELECT 1 FROM dbo.Cariler oc WHERE oc.CariId=b.CariId AND oc.SirketKodu=b.SirketKodu AND (" +
                (codes.Length > 0 ? "(oc.YetkiKodu<>N'' AND oc.YetkiKodu NOT IN(" + codes + "))" : "ISNULL(oc.YetkiKodu,N'')<>N''") +
                (access.HiddenTypes.Any() ? " OR oc.Turu IN(" + string.Join(',', access.HiddenTypes.Select(t => ((int)t).ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")" : "") + "))");
        }
        if (ownOnly && userId > 0) parts.Add("(b.EkleyenKullaniciId=" + userId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " OR b.EkleyenKullaniciId IS NULL)");
        if (hideUnapproved) parts.Add("(ISNULL(b.MobilSiparis,0)=0 OR b.Onaylandi=1)");
        return parts.Count == 0 ? "1=1" : string.Join(" AND ", parts);
    }

    /// <summary>
    /// The department condition on the given alias; an unrestricted user gets 1=1 and a user with
    /// no department 1=0.
    /// </summary>
    internal string ControlDepartments(string alias)
    {
        if (access.Unrestricted) return "1=1";
        var departments = List(access.Departments);
        return departments.Length == 0 ? "1=0" : alias + ".BolumKodu IN(" + departments + ")";
    }
}
