using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A saved pivot design: Id 0 saves a new one; Revision is the one read, so a save over a newer
/// revision is refused. Scope ties it to the user, company and screen it was read for.
/// </summary>
internal sealed record PivotLayoutSave(string Scope, int Id, int Revision, string Name, JsonElement Layout);
internal sealed record PivotLayoutDelete(string Scope, int Id, int Revision);
internal sealed record PivotXmlImport(string Xml);

/// <summary>
/// The pivot designs of one screen key, per user and company, in the system database's shared
/// table dbo.WebPivotLayout. A missing table surfaces as SQL 208 to the caller.
/// </summary>
internal sealed class WebPivotLayoutStore(SqlConnection system, int timeout, int user, int company, string userName, string key)
{
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(system, null, "SELECT Id id,Name name,Layout layout,Revision revision,UpdatedAt updatedAt FROM dbo.WebPivotLayout WHERE UserId=@user AND CompanyId=@company AND LayoutKey=@key ORDER BY Name,Id",
            timeout, ct, ("@user", user), ("@company", company), ("@key", key));
        foreach (var row in rows) row["layout"] = JsonSerializer.Deserialize<JsonElement>(Convert.ToString(row["layout"]) ?? "{}");
        return rows;
    }
    internal async Task<(int Id, int Revision)> Save(PivotLayoutSave f, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await system.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The same name may stand once per screen; renaming onto another design is refused.
        var same = await SqlRowReader.Read(system, tx, "SELECT Id FROM dbo.WebPivotLayout WITH(UPDLOCK,HOLDLOCK) WHERE UserId=@user AND CompanyId=@company AND LayoutKey=@key AND Name=@name AND Id<>@id",
            timeout, ct, ("@user", user), ("@company", company), ("@key", key), ("@name", f.Name.Trim()), ("@id", f.Id));
        if (same.Count > 0) throw new CardRuleException("Bu adla kayıtlı bir rapor düzeni var.", 409);
        var layout = f.Layout.GetRawText(); int id = f.Id, revision;
        if (f.Id == 0)
        {
            revision = 1;
            id = Convert.ToInt32((await SqlRowReader.Read(system, tx, "INSERT dbo.WebPivotLayout(UserId,CompanyId,LayoutKey,Name,Layout,Revision,UpdatedAt,UpdatedBy) OUTPUT INSERTED.Id id VALUES(@user,@company,@key,@name,@layout,1,GETDATE(),@by)",
                timeout, ct, ("@user", user), ("@company", company), ("@key", key), ("@name", f.Name.Trim()), ("@layout", layout), ("@by", userName))).Single()["id"]);
        }
        else
        {
            // Only the revision read may be replaced; a missing row, another user's row and a newer revision all fail.
            var updated = await SqlRowReader.Read(system, tx, "UPDATE dbo.WebPivotLayout SET Name=@name,Layout=@layout,Revision=Revision+1,UpdatedAt=GETDATE(),UpdatedBy=@by OUTPUT INSERTED.Revision revision WHERE Id=@id AND UserId=@user AND CompanyId=@company AND LayoutKey=@key AND Revision=@revision",
                timeout, ct, ("@name", f.Name.Trim()), ("@layout", layout), ("@by", userName), ("@id", f.Id), ("@user", user), ("@company", company), ("@key", key), ("@revision", f.Revision));
            if (updated.Count != 1) throw new CardRuleException("Rapor düzeni değişti veya silindi. Listeyi yenileyin.", 409);
            revision = Convert.ToInt32(updated[0]["revision"]);
        }
        await tx.CommitAsync(ct);
        return (id, revision);
    }
    internal async Task Delete(PivotLayoutDelete f, CancellationToken ct)
    {
        var deleted = await SqlRowReader.Read(system, null, "DELETE dbo.WebPivotLayout OUTPUT DELETED.Id id WHERE Id=@id AND UserId=@user AND CompanyId=@company AND LayoutKey=@key AND Revision=@revision",
            timeout, ct, ("@id", f.Id), ("@user", user), ("@company", company), ("@key", key), ("@revision", f.Revision));
        if (deleted.Count != 1) throw new CardRuleException("Rapor düzeni değişti veya silindi. Listeyi yenileyin.", 409);
    }
}
