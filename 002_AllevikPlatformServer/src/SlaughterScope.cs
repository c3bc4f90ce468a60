namespace Allevik.Platform.Server;

using Microsoft.Data.SqlClient;

/// <summary>
/// Customer scope of slaughter animals (alias h): animals with no customer stay visible, others
/// only when their customer card is within the user's customer access. Expects @company set.
/// </summary>
internal static class SlaughterScope
{
  internal static string CustomerPredicate(SqlCommand q,CustomerAccess access)=>access.Unrestricted?"1=1":"(ISNULL(h.CariId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=h.CariId AND c.SirketKodu=@company AND "+SqlAccessScope.Customer(q,access,"c")+"))";
}
