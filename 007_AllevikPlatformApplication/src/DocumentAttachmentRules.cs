namespace Allevik.Platform.Application;

/// <summary>
/// A stored file has Id above 0 and no Data; a new file has Id 0 and its content as base64 Data.
/// </summary>
public sealed record DocumentAttachmentInput(int Id, string Name, string Description, string? Data = null);

public static class DocumentAttachmentRules
{
    public const long MaxBytes = 20L * 1024 * 1024;

    public static void Validate(IReadOnlyCollection<DocumentAttachmentInput> files)
    {
        foreach (var file in files)
        {
            if (file is null || string.IsNullOrWhiteSpace(file.Name) || file.Name.Length > 250 || file.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Dosya adı geçersiz.");
            if (file.Id < 0 || (file.Id == 0 && string.IsNullOrEmpty(file.Data))) throw new ArgumentException("Yeni dosyanın içeriği gereklidir.");
        }
        if (files.Where(f => f.Id > 0).GroupBy(f => f.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Aynı dosya birden çok kez gönderildi.");
    }

    /// <summary>
    /// Decodes a new file's base64 content; all new files of one save may hold MaxBytes together.
    /// </summary>
    public static byte[] Decode(DocumentAttachmentInput file, ref long totalBytes)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(file.Data ?? ""); }
        catch (FormatException) { throw new ArgumentException("Dosya içeriği çözülemedi: " + file.Name); }
        if (bytes.Length == 0) throw new ArgumentException("Dosya boş: " + file.Name);
        totalBytes += bytes.Length;
        if (totalBytes > MaxBytes) throw new ArgumentException("Eklenen dosyalar toplamı 20 MB sınırını aşıyor.");
        return bytes;
    }
}
