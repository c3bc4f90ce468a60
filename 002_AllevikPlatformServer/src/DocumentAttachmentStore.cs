/*
 * Saves the attachment list of one order or quote inside a transaction the caller already opened.
 * Entries with an Id may only change their description. Entries without an Id are decoded and
 * inserted. Previous rows missing from the submitted list are deleted after a reference check. A
 * null list leaves stored attachments untouched.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

// Sipariş Belgeleri + Teklif Dokümanları kaydetme mantığı.
internal static class DocumentAttachmentStore
{
    internal static async Task Save(SqlConnection c, SqlTransaction t, int timeout, string table,
        int parent, int user, string session, DocumentAttachmentInput[]? files,
        IReadOnlyList<Dictionary<string, object?>> previous, CancellationToken ct)
    {
        // Only these two names are accepted because the table name is interpolated into the DELETE
        // text below.
        if (table is not ("SiparisDokuman" or "TeklifDokuman")) throw new ArgumentException("Belge/doküman tablosu geçersiz.");
        // A null list skips every step, while an empty array deletes all previous rows.
        if (files is not null)
        {
            DocumentAttachmentRules.Validate(files);
            long totalBytes = 0;
            foreach (var file in files)
            {
                if (file.Id > 0)
                {
                    // The Id must belong to a previously loaded row of this parent; any other Id
                    // is treated as an access violation.
                    var row = previous.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == file.Id) ?? throw new ErpAccessDeniedException();
                    if (file.Data is not null || Convert.ToString(row.GetValueOrDefault("DosyaAdi")) != file.Name)
                        throw new ArgumentException("Kayıtlı dosyanın adı veya içeriği değiştirilemez; yeni dosya ekleyin.");
                    await SqlRecordWriter.Write(c, t, table, "Id", file.Id, new() { ["Aciklama"] = file.Description }, timeout, ct);
                    continue;
                }
                // totalBytes is passed by ref so each Decode call sees the running size of all new
                // files so far.
                var bytes = DocumentAttachmentRules.Decode(file, ref totalBytes);
                await SqlRecordWriter.Write(c, t, table, "Id", 0, new()
                {
                    ["BelgeId"] = parent, ["Belge"] = bytes, ["DosyaAdi"] = file.Name, ["Aciklama"] = file.Description,
                    ["Uzanti"] = Path.GetExtension(file.Name), ["BelgeTuru"] = 0, ["BelgeTuruYazi"] = "",
                    ["DosyaTuru"] = "application/octet-stream",
                    ["KullaniciId"] = user, ["SessionCode"] = session, ["YuklemeKonumu"] = "Web App",
                }, timeout, ct);
            }
            foreach (var row in previous.Where(r => !files.Any(f => f.Id == Convert.ToInt32(r["Id"]))))
            {
                var id = Convert.ToInt32(row["Id"]);
                // Before deleting, the reference guard checks columns named after the table plus
                // Id, for example SiparisDokumanId, with a predicate that always returns false.
                await SqlRecordReferenceGuard.DemandNone(
                    c, t, timeout,
                    table, "Id", id,
                    new[] { $"{table}Id" },
                    (_, _, _) => false,
                    ct);
                using var delete = new SqlCommand($"DELETE dbo.[{table}] WHERE Id=@id AND BelgeId=@parent", c, t) { CommandTimeout = timeout };
                delete.Parameters.AddWithValue("@id", id); delete.Parameters.AddWithValue("@parent", parent);
                // The delete is also bound to BelgeId, and any affected count other than one
                // raises a 409 rule error instead of silently continuing.
                if (await delete.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Belge/doküman değişti. Kayıt geri alındı.", 409);
            }
        }
    }
}
