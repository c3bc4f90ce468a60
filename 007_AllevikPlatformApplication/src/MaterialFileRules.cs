namespace Allevik.Platform.Application;

/// <summary>
/// Rules for files kept on cards: gallery images and documents arrive base64-encoded; images are
/// recognised by their content, documents by their name.
/// </summary>
public static class MaterialFileRules
{
    /// <summary>
    /// Gallery images up to 8 MB; documents up to DocumentManagementRules.MaxFileBytes (20 MB).
    /// </summary>
    public const int ImageLimit = 8 * 1024 * 1024;

    /// <summary>
    /// PNG, JPEG, GIF or BMP by signature; null for any other content.
    /// </summary>
    public static string? ImageMime(byte[] bytes) => bytes switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [0x47, 0x49, 0x46, 0x38, ..] => "image/gif",
        [0x42, 0x4D, ..] => "image/bmp",
        _ => null
    };

    /// <summary>
    /// The content type a document is stored with, from its extension (DocumentManagementRules.Mime).
    /// </summary>
    public static string StoredMime(string? name) => DocumentManagementRules.Mime(name ?? "");

    /// <summary>
    /// The bare file name (no folders), without characters a file name cannot hold, at most 200
    /// characters; an empty result is an ArgumentException.
    /// </summary>
    public static string FileName(string? name)
    {
        var bare = new string(Path.GetFileName((name ?? "").Replace('\\', '/')).Where(c => !char.IsControl(c) && c is not ('<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')).ToArray()).Trim();
        if (bare.Length == 0) throw new ArgumentException("Dosya adı gerekli.");
        return bare.Length > 200 ? bare[..200] : bare;
    }

    /// <summary>
    /// Decodes an upload for "gallery" (must be an image) or "documents"; empty, undecodable or
    /// oversized content and other kinds are ArgumentExceptions.
    /// </summary>
    public static byte[] Decode(string kind, string? content, string? name)
    {
        if (kind is not ("gallery" or "documents")) throw new ArgumentException("Dosya türü geçersiz.");
        FileName(name);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(content ?? ""); }
        catch (FormatException) { throw new ArgumentException("Dosya içeriği okunamadı."); }
        if (bytes.Length == 0 || bytes.Length > (kind == "gallery" ? ImageLimit : DocumentManagementRules.MaxFileBytes)) throw new ArgumentException("Dosya boş veya boyut sınırını aşıyor.");
        if (kind == "gallery" && ImageMime(bytes) is null) throw new ArgumentException("Resim PNG, JPEG, GIF veya BMP olmalıdır.");
        return bytes;
    }
}
