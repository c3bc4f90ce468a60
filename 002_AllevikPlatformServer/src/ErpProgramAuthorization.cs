/*
 * Checks that an ERP user may perform one of four operations on a program within a company, and
 * throws ErpAccessDeniedException otherwise. It reads the user row first. If the current Activity
 * or an ancestor carries a MembershipScope, the program must be listed there, and the web
 * membership account must be active, verified and linked to the company. Admins then pass. Other
 * users need a company section grant and a permission row for their group or themselves. All reads
 * run with HOLDLOCK on the caller's connection and optional transaction.
 */
using Microsoft.Data.SqlClient;
namespace Allevik.Platform.Server
{
internal static class ErpProgramAuthorization
{
	internal const string MembershipProperty = "Allevik.WebApp.MembershipAuthorization";
	internal sealed record MembershipScope(int AccountId, System.Collections.Generic.IReadOnlySet<string> Programs);
	internal static async System.Threading.Tasks.Task Demand(SqlConnection c, SqlTransaction? tx, string database, int actor, string company, string program, string field, int timeout, System.Threading.CancellationToken ct)
	{
		// The field is later spliced into SQL as a column name, so only these four values are
		// accepted.
		if (field is not ("Oku" or "Ekle" or "Duzenle" or "Cikar")) throw new ArgumentException("Geçersiz izin.");
		// Doubling closing brackets keeps the database name a single bracketed identifier, so a]b
		// becomes [a]]b].dbo.
		var db = "[" + database.Replace("]", "]]") + "].dbo.";
		var user = (await SqlRowReader.Read(c, tx, "SELECT AdminYetki,YetkiGrubuId FROM " + db + "Kullanicilar WITH(HOLDLOCK) WHERE ID=@user", timeout, ct, ("@user", actor))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
		// Walks from the current activity up through its parents and uses only the nearest one
		// that carries a membership scope; the break ends the walk after that match.
		for (var activity = System.Diagnostics.Activity.Current; activity is not null; activity = activity.Parent)
			if (activity.GetCustomProperty(MembershipProperty) is MembershipScope scope)
			{
				if (!scope.Programs.Contains(program)) throw new ErpAccessDeniedException();
				var membership = await SqlRowReader.Read(c, tx, $"SELECT a.Id FROM {db}WebMembershipAccount a WITH(HOLDLOCK) JOIN {db}WebMembershipCompany m WITH(HOLDLOCK) ON m.Id=a.CompanyId JOIN {db}WebMembershipErpCompany e WITH(HOLDLOCK) ON e.CompanyId=m.Id JOIN {db}Sirketler s WITH(HOLDLOCK) ON s.ID=e.ErpCompanyId WHERE a.Id=@account AND a.ErpUserId=@user AND a.Active=1 AND a.EmailVerified=1 AND m.Active=1 AND s.SirketKodu=@company AND (a.Owner=1 OR EXISTS(SELECT 1 FROM {db}WebMembershipAccountCompany ac WITH(HOLDLOCK) WHERE ac.AccountId=a.Id AND ac.ErpCompanyId=e.ErpCompanyId))", timeout, ct, ("@account", scope.AccountId), ("@user", actor), ("@company", company));
				if (membership.Count != 1) throw new ErpAccessDeniedException();
				break;
			}
		if (user["AdminYetki"] is true) return;
		if ((await SqlRowReader.Read(c, tx, "SELECT TOP(1) KullaniciId FROM " + db + "KullaniciBolumYetki WITH(HOLDLOCK) WHERE KullaniciId=@user AND SirketNo=@company AND YetkiVar=1", timeout, ct, ("@user", actor), ("@company", company))).Count == 0) throw new ErpAccessDeniedException();
		// A group id above zero selects the group's rows, and zero falls back to the user's own
		// rows, with a null group read as 0. TOP(1) with ORDER BY Id takes the lowest matching Id.
		var rows = await SqlRowReader.Read(c, tx, $"SELECT TOP(1) Oku,[{field}] allowed FROM {db}KullaniciYetkileri WITH(HOLDLOCK) WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id", timeout, ct, ("@program", program), ("@group", Convert.ToInt32(user["YetkiGrubuId"] ?? 0)), ("@user", actor));
		// Read permission must also be true for other operations, and a missing row or a null
		// column denies.
		if (rows.Count != 1 || rows[0]["Oku"] is not true || rows[0]["allowed"] is not true) throw new ErpAccessDeniedException();
	}
}
}
