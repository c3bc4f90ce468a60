/*
 * Resolves the current membership account from the request, then either returns the set of company
 * ids it may access or checks that its ERP user id matches the request's "erpUserId" claim.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal sealed class MembershipAccess : IMembershipCompanyAccess
{
	private readonly MembershipService _service;

	private readonly MembershipStore _store;

	public MembershipAccess(MembershipService service, MembershipStore store)
	{
		_service = service;
		_store = store;
	}

	public async Task<HashSet<int>> Allowed(HttpContext context, CancellationToken ct)
	{
		MembershipAccount account = await _service.Current(context, ct);
		return await _store.Companies(account.Id, account.CompanyId, account.Owner, ct);
	}

	internal async Task<bool> Check(HttpContext context, CancellationToken ct)
	{
		try
		{
			MembershipAccount membershipAccount = await _service.Current(context, ct);
			// The id is compared in its string form against the claim's value.
			if (membershipAccount.ErpUserId?.ToString() == context.User.FindFirstValue("erpUserId"))
			{
				return true;
			}
		}
		catch (ErpAccessDeniedException)
		{
		}
		// A mismatch or an ErpAccessDeniedException from Current gives false; other exceptions
		// propagate.
		return false;
	}
}
