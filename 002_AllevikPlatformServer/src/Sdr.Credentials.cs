/*
 * Reads and saves one company's SDR login settings in dbo.DigerEntegrasyonParametreleri with
 * optimistic concurrency. Credentials returns the user name, the password and a version token made
 * by protecting IntegrationRecordValues.Hash of the row. SaveCredentials takes that token back,
 * unprotects it, and compares it with a fresh hash of the row, read under lock hints inside a
 * serializable transaction. Both paths read through CredentialRow, so the hash covers the same
 * four columns.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal sealed partial class SdrStore
{
   /// <summary>
   /// When several rows share the company code, the lowest Id wins. The lock hints hold the row and
   /// its key range until the caller's transaction ends.
   /// </summary>
   async Task<Dictionary<string, object?>> CredentialRow(SqlTransaction? tx, CancellationToken ct) => (await SqlRowReader.Read(db, tx, "SELECT TOP(1) Id,SirketKodu,SdrUserName,SdrPass FROM dbo.DigerEntegrasyonParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id", timeout, ct, ("@company", Actor.Company))).SingleOrDefault();
   internal async Task<SdrCredentials> Credentials(CancellationToken ct)
   {
      var r = await CredentialRow(null, ct);
      // disclose no raw version hash or storage identity
      return new(S(r, "SdrUserName"), S(r, "SdrPass"), versions.Protect(IntegrationRecordValues.Hash(r)));
   }
   // enforce version exclusivity during the commit boundary
   internal async Task<SdrCredentials> SaveCredentials(SdrCredentials input, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
   {
      string version;
      // A token that was altered, or was protected under a different key, fails here and becomes a
      // 409.
      try { version = versions.Unprotect(input.Version); }
      catch (CryptographicException) { throw new Application.CardRuleException("Açılım SDR bağlantı ekranını yenileyin.", 409); }
      using var tx = db.BeginTransaction(IsolationLevel.Serializable);
      var old = await CredentialRow(tx, ct);
      // If another save changed the row after the token was issued, the hashes differ and nothing
      // is written.
      if (IntegrationRecordValues.Hash(old) != version) throw new Application.CardRuleException("Açılım SDR bağlantı tanımı değişti. Parolanızı koruyarak ekranı yenileyin.", 409);
      var values = new Dictionary<string, object?> { ["SirketKodu"] = Actor.Company, ["SdrUserName"] = input.UserName, ["SdrPass"] = input.Password };
      var schema = await SqlRecordSchema.Read(db, tx, "DigerEntegrasyonParametreleri", timeout, ct);
      // True only when Id is an identity column. In that case the database assigns the key;
      // otherwise an explicit Id of 0 is written.
      var inserted = schema.Any(c => Convert.ToString(c["name"]) == "Id" && c["identityColumn"] is true);
      // close the natural company key for legacy columns without ERP null defaults
      if (old is null && !inserted) values["Id"] = 0;
      SqlRecordSchema.Validate(schema, values, old is null);
      int id;
      if (old is null && inserted)
         id = await SqlRecordWriter.Write(db, tx, "DigerEntegrasyonParametreleri", "Id", 0, values, timeout, ct);
      else
      {
         using var command = new SqlCommand(old is null ? "INSERT dbo.DigerEntegrasyonParametreleri(Id,SirketKodu,SdrUserName,SdrPass) OUTPUT INSERTED.Id VALUES(0,@company,@user,@password)" : "UPDATE dbo.DigerEntegrasyonParametreleri SET SdrUserName=@user,SdrPass=@password OUTPUT INSERTED.Id WHERE Id=@id AND SirketKodu=@company", db, tx) { CommandTimeout = timeout };
         command.Parameters.AddWithValue("@company", Actor.Company);
         command.Parameters.AddWithValue("@user", input.UserName);
         command.Parameters.AddWithValue("@password", input.Password);
         command.Parameters.AddWithValue("@id", old is null ? 0 : I(old, "Id"));
         id = Convert.ToInt32(await command.ExecuteScalarAsync(ct) ?? throw new Application.CardRuleException("SDR bağlantı kaydı değişti.", 409));
      }
      await ErpBusinessLog.Write(db, tx, timeout, Actor.Company, Actor.UserId, Actor.LoginName, 98, 14, id, "Açılım SDR bağlantı tanımı", old is null, ct);
      // This runs before the commit, so if reauthorization throws, the uncommitted transaction is
      // disposed and the saved values roll back.
      await reauthorize(ct);
      await tx.CommitAsync(ct);
      return await Credentials(ct);
   }
}
