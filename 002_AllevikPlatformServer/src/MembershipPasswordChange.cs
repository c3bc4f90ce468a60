/*
 * Changes the signed-in member's password after checking the old one, inside one serializable
 * transaction that locks the account row, stores the new hash, replaces the security stamp,
 * consumes the account's challenges and writes an audit entry.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class MembershipPasswordChange(MembershipService service, MembershipStore store, IHttpContextAccessor accessor) : IMembershipPasswordChange
{
    public async Task Change(PasswordChangeInput input, CancellationToken ct)
    {
        HttpContext context = accessor.HttpContext ?? throw new ErpAccessDeniedException();
        MembershipAccount account = await service.Current(context, ct);
        if (!MembershipPassword.Verify(input.OldPassword, account.PasswordHash)) throw new CardRuleException("Eski şifre hatalı.", 403);
        // Hashing happens before the connection opens; a new password outside 1–256 characters
        // throws ArgumentException from Hash.
        string hash = MembershipPassword.Hash(input.NewPassword ?? throw new CardRuleException("Yeni şifre gereklidir.", 400));
        await using SqlConnection connection = await store.Connect(ct);
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The row must still carry the stamp read by Current and be active; the update lock holds
        // it until commit.
        List<Dictionary<string, object>> locked = await store.Rows(connection, transaction, "SELECT Id FROM dbo.WebMembershipAccount WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SecurityStamp=@stamp AND Active=1", ct, ("@id", account.Id), ("@stamp", account.Stamp));
        // Any other count means the account changed or was deactivated after it was loaded.
        if (locked.Count != 1) throw new CardRuleException("Hesap değişmiş. Yeniden giriş yapın.", 409);
        // A new stamp makes the stamp read earlier stop matching.
        await store.Execute(connection, transaction, "UPDATE dbo.WebMembershipAccount SET PasswordHash=@hash,SecurityStamp=NEWID() WHERE Id=@id; UPDATE dbo.WebMembershipChallenge SET Consumed=1 WHERE AccountId=@id", ct, ("@id", account.Id), ("@hash", hash));
        await store.Audit(connection, transaction, account.Id, account.CompanyId, "Üyelik parolası değiştirildi", account.Id, ct);
        // If any step throws first, the transaction is disposed uncommitted and its changes are
        // rolled back.
        await transaction.CommitAsync(ct);
    }
}
