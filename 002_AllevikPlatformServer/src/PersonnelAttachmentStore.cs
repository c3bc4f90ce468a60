using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The documents of a personnel card (dbo.PersonelDokuman, owner column PersonelId), kept through
/// ErpCardAttachments. check loads the owner card first, so a card outside the company is refused
/// before any document is read or changed; title names the documents in the log. The flags are
/// the schema's ImagesHaveCompany and DocumentsHaveCompany.
/// </summary>
internal sealed class PersonnelAttachmentStore(SqlConnection c, string company, int timeout, Func<int, SqlTransaction?, CancellationToken, Task> check,
    string title, bool imagesHaveCompany, bool documentsHaveCompany)
{
    private ErpCardAttachments Files(SqlTransaction? tx) => new(c, tx, timeout, new("", "PersonelDokuman", "PersonelId", imagesHaveCompany, documentsHaveCompany, title));

    internal async Task<List<Dictionary<string, object?>>> List(int id, SqlTransaction? tx, CancellationToken ct)
    {
        await check(id, tx, ct);
        return (await Files(tx).Metadata(id, ct)).Documents;
    }

    /// <summary>
    /// The stored row with its bytes in Belge; a document of another card is denied.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Document(int personnel, int id, SqlTransaction? tx, CancellationToken ct)
    {
        await check(personnel, tx, ct);
        return (await SqlRowReader.Read(c, tx, "SELECT Id,PersonelId,Aciklama,DosyaAdi,DosyaTuru,Belge FROM dbo.PersonelDokuman WHERE Id=@id AND PersonelId=@personnel", timeout, ct,
            ("@id", id), ("@personnel", personnel))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    internal async Task Save(PersonnelDocumentSave input, bool delete, int user, string name, CancellationToken ct)
    {
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await Save(input, delete, user, name, tx, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Id 0 adds the document; a stored one (of this card, with an unchanged version) can only
    /// have its description changed or be deleted.
    /// </summary>
    internal async Task Save(PersonnelDocumentSave input, bool delete, int user, string name, SqlTransaction tx, CancellationToken ct)
    {
        var files = Files(tx);
        var old = input.Id > 0 ? (await List(input.Personnel, tx, ct)).SingleOrDefault(r => Convert.ToInt32(r["Id"]) == input.Id) ?? throw new ErpAccessDeniedException() : null;
        if (old is null) { await check(input.Personnel, tx, ct); }
        else if (CardRecordValues.Version(old) != input.Version) { throw new CardRuleException(title + " değişti. Yenileyin.", 409); }
        if (delete)
        {
            if (old is null) { throw new ArgumentException("Silinecek belgeyi seçin."); }
            await files.Change(input.Personnel, input.Id, "document-delete", null, null, null, null, null, company, user, ct);
        }
        else if (old is null)
        {
            var file = MaterialFileRules.FileName(input.Name);
            await files.Change(input.Personnel, 0, "document-add", input.Description, null, file, MaterialFileRules.StoredMime(file), MaterialFileRules.Decode("documents", input.Content, file), company, user, ct);
        }
        else { await SqlRecordWriter.Write(c, tx, "PersonelDokuman", "Id", input.Id, new() { ["Aciklama"] = input.Description }, timeout, ct); }
        await ErpBusinessLog.Write(c, tx, timeout, company, user, name, 18, 0, input.Personnel, title + " · " + (delete ? "Sil" : "Kaydet"), old is null, ct, delete, null,
            ErpBusinessLog.Fields(("Dosya", old?.GetValueOrDefault("DosyaAdi") ?? input.Name), ("Açıklama", delete ? old!.GetValueOrDefault("Aciklama") : input.Description)));
    }
}
