using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Where a card's attachments live: the image table (empty when the card has none) keyed by "ID"
/// with GrupAdi, AnaResim and img1; the document table keyed by "Id" with Aciklama, DosyaAdi,
/// DosyaTuru and Belge; the owner column both carry. With ImagesHaveCompany/DocumentsHaveCompany
/// new rows also carry SirketKodu. ImageName names downloaded images.
/// </summary>
internal sealed record ErpCardAttachmentSchema(string Images, string Documents, string Owner, bool ImagesHaveCompany, bool DocumentsHaveCompany, string ImageName);

internal sealed record ErpCardAttachmentMetadata(List<Dictionary<string, object?>> Images, List<Dictionary<string, object?>> Documents);

internal sealed record ErpCardAttachmentContent(string Name, byte[] Bytes);

/// <summary>
/// Reads and changes the images and documents of one card owner. Table and column names come from
/// the schema (literals of the callers); values go as parameters.
/// </summary>
internal sealed class ErpCardAttachments(SqlConnection connection, SqlTransaction? transaction, int timeout, ErpCardAttachmentSchema schema)
{
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);

    internal async Task<ErpCardAttachmentMetadata> Metadata(int owner, CancellationToken ct) => new(
        schema.Images == "" ? [] : await Rows($"SELECT ID,[{schema.Owner}],AnaResim,GrupAdi FROM dbo.[{schema.Images}] WHERE [{schema.Owner}]=@owner ORDER BY ID", ct, ("@owner", owner)),
        await Rows($"SELECT Id,[{schema.Owner}],Aciklama,DosyaAdi,DosyaTuru FROM dbo.[{schema.Documents}] WHERE [{schema.Owner}]=@owner ORDER BY Id", ct, ("@owner", owner)));

    /// <summary>
    /// A file of another owner, or none, is denied.
    /// </summary>
    internal async Task<ErpCardAttachmentContent> Read(int owner, int file, bool image, CancellationToken ct)
    {
        if (image)
        {
            var row = (await Rows($"SELECT img1 FROM dbo.[{Table(true)}] WHERE ID=@file AND [{schema.Owner}]=@owner", ct, ("@file", file), ("@owner", owner))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            var bytes = row.GetValueOrDefault("img1") as byte[] ?? [];
            return new($"{schema.ImageName}-{file}{ImageMime(bytes) switch { "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/bmp" => ".bmp", _ => "" }}", bytes);
        }
        var document = (await Rows($"SELECT DosyaAdi,Belge FROM dbo.[{schema.Documents}] WHERE Id=@file AND [{schema.Owner}]=@owner", ct, ("@file", file), ("@owner", owner))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return new(Convert.ToString(document.GetValueOrDefault("DosyaAdi")) ?? "", document.GetValueOrDefault("Belge") as byte[] ?? []);
    }

    /// <summary>
    /// The activity log text of a stored file; a file of another owner is denied.
    /// </summary>
    internal async Task<string> Describe(int owner, int file, bool image, CancellationToken ct)
    {
        var row = (await Rows(image
            ? $"SELECT GrupAdi FROM dbo.[{Table(true)}] WHERE ID=@file AND [{schema.Owner}]=@owner"
            : $"SELECT DosyaAdi,Aciklama FROM dbo.[{schema.Documents}] WHERE Id=@file AND [{schema.Owner}]=@owner", ct, ("@file", file), ("@owner", owner))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return image ? ErpBusinessLog.Fields(("Resim", file), ("Grup", row.GetValueOrDefault("GrupAdi")))
            : ErpBusinessLog.Fields(("Dosya", row.GetValueOrDefault("DosyaAdi")), ("Açıklama", row.GetValueOrDefault("Aciklama")));
    }

    /// <summary>
    /// "image-add" and "document-add" store new bytes and answer the new id (images must be PNG,
    /// JPEG, GIF or BMP); "image-delete" and "document-delete" remove the owner's file and answer
    /// its id. Any other action is an ArgumentException.
    /// </summary>
    internal async Task<int> Change(int owner, int file, string action, string? description, string? group, string? name, string? mime, byte[]? bytes, string company, int userId, CancellationToken ct)
    {
        switch (action)
        {
            case "image-add":
            case "document-add":
                var image = action == "image-add";
                if (bytes is null || bytes.Length == 0) throw new ArgumentException("Dosya seçin.");
                if (image && ImageMime(bytes) == "application/octet-stream") throw new ArgumentException("Resim PNG, JPEG, GIF veya BMP olmalıdır.");
                var withCompany = image ? schema.ImagesHaveCompany : schema.DocumentsHaveCompany;
                var sql = image
                    ? $"INSERT dbo.[{Table(true)}]([{schema.Owner}],GrupAdi,AnaResim,img1{(withCompany ? ",SirketKodu" : "")}) OUTPUT INSERTED.ID id VALUES(@owner,@group,0,@bytes{(withCompany ? ",@company" : "")})"
                    : $"INSERT dbo.[{schema.Documents}]([{schema.Owner}],Aciklama,DosyaAdi,DosyaTuru,Belge{(withCompany ? ",SirketKodu" : "")}) OUTPUT INSERTED.Id id VALUES(@owner,@description,@name,@mime,@bytes{(withCompany ? ",@company" : "")})";
                var added = await Rows(sql, ct, ("@owner", owner), ("@group", group ?? ""), ("@description", description ?? ""), ("@name", name ?? ""), ("@mime", mime ?? "application/octet-stream"), ("@bytes", bytes), ("@company", company));
                return Convert.ToInt32(added.Single()["id"]);
            case "image-delete":
            case "document-delete":
                var deleted = await Rows(action == "image-delete"
                    ? $"DELETE dbo.[{Table(true)}] OUTPUT DELETED.ID id WHERE ID=@file AND [{schema.Owner}]=@owner"
                    : $"DELETE dbo.[{schema.Documents}] OUTPUT DELETED.Id id WHERE Id=@file AND [{schema.Owner}]=@owner", ct, ("@file", file), ("@owner", owner));
                if (deleted.Count != 1) throw new ErpAccessDeniedException();
                return file;
            default:
                throw new ArgumentException("Dosya işlemi geçersiz.");
        }
    }

    private string Table(bool image) => image && schema.Images == "" ? throw new ArgumentException("Bu kart resim tutmaz.") : image ? schema.Images : schema.Documents;

    /// <summary>
    /// The image type from the content's signature; anything else is plain bytes.
    /// </summary>
    internal static string ImageMime(byte[] bytes) => MaterialFileRules.ImageMime(bytes) ?? "application/octet-stream";
}
