/*
 * Re-checks fresh identity data: the user must still exist, may use the company, and holds read
 * plus the named operation on the program. The customer scope must also match an earlier snapshot,
 * and any difference throws ErpAccessDeniedException.
 */
namespace Allevik.Platform.Server
{
internal static class ErpScopeRefresh
{
	internal static async System.Threading.Tasks.Task Verify(ErpIdentityService identities, int user, string company, string program, string operation, CustomerAccess original, System.Threading.CancellationToken ct)
	{
		var current = await identities.FindAsync(user, ct) ?? throw new ErpAccessDeniedException();
			if (!await identities.CanUseCompanyAsync(current, company, ct) || !await identities.CustomerPermission(current, "Oku", ct, program) || !await identities.CustomerPermission(current, operation, ct, program)) throw new ErpAccessDeniedException();
			var scope = await identities.CustomerScopeAsync(current, company, ct);
			// SequenceEqual is order-sensitive, so the same codes in another order also deny
			// access.
			if (scope.Unrestricted != original.Unrestricted || !scope.Codes.SequenceEqual(original.Codes) || !scope.Departments.SequenceEqual(original.Departments) || !scope.HiddenTypes.SequenceEqual(original.HiddenTypes)) throw new ErpAccessDeniedException();
	}
}
}
